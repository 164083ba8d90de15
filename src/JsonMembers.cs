/*
 * A static helper that works on reflection types. Of maps a Type to a JsonMember array, Attr takes
 * a MemberInfo, FindShouldSerialize takes a type and a member name, and ShouldSerialize takes a
 * target and a MethodInfo. As written, the first three return null and ShouldSerialize returns
 * true. The Type-keyed dictionary is static and readonly, so one instance is shared process-wide,
 * and readonly fixes only the reference, not the contents.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace zenrelin.S7Simulator
{
    // 反射成员分析与缓存：解析类型上可被序列化的成员（字段 / 属性）。
    internal static class JsonMembers
    {
        // _cache：Type → 成员序列缓存
        private static readonly Dictionary<Type, JsonMember[]> _cache = new Dictionary<Type, JsonMember[]>();

        // 返回该类型可被序列化的成员数组
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static JsonMember[] Of(Type type)
        {
            // Returns null for any type, so foreach over the result throws NullReferenceException.
            return null;
        }

        // 读取成员上的 JsonPropertyAttribute
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static JsonPropertyAttribute Attr(MemberInfo mi)
        {
            // Returns null whether or not the member carries the attribute.
            return null;
        }

        // 寻找名为 ShouldSerialize{memberName} 的方法
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static MethodInfo FindShouldSerialize(Type type, string memberName)
        {
            // Returns null for any type and name, which matches the may-be-null note on
            // JsonMember.ShouldSerialize.
            return null;
        }

        // 调用对象的 ShouldSerializeXXX 方法，判断是否需要序列化该成员
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool ShouldSerialize(object target, MethodInfo mi)
        {
            // Returns true for any target and method, including a null MethodInfo.
            return true;
        }
    }
}
