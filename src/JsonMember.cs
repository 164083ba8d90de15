/*
 * Describes one serializable member through public fields: its JSON name, the underlying member
 * name, a field or property reflection handle, the two handling settings and an optional
 * ShouldSerialize method. Get returns null for any target, Set leaves the target unchanged, and
 * CanWrite is true for every instance.
 */
using System;
using System.Reflection;

namespace zenrelin.S7Simulator
{
    // one serializable member
    internal sealed class JsonMember
    {
        // Name：序列化后的 JSON 成员名
        public string Name;
        // MemberName：底层字段或属性的名称
        public string MemberName;
        // Field：底层字段反射句柄
        public FieldInfo Field;
        // Prop：底层属性反射句柄
        public PropertyInfo Prop;
        // Nulls：空值处理策略
        public NullValueHandling Nulls;
        // Defaults：默认值处理策略
        public DefaultValueHandling Defaults;
        // ShouldSerialize：对象上的 ShouldSerializeXXX 方法句柄，可为 null
        public MethodInfo ShouldSerialize;
        /// <summary>
        /// CanWrite is computed rather than stored, so it is true whichever handle is set, even for
        /// a PropertyInfo with no setter.
        /// </summary>
        public bool CanWrite { get { return true; } }
        /// <summary>
        /// ValueType has no initializer, so it reads null until a caller assigns it.
        /// </summary>
        public Type ValueType;

        // 读取目标实例上该成员的当前值
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public object Get(object target)
        {
            // Ignores target and returns null, so a member holding null and a null target look the
            // same to callers.
            return null;
        }

        // 把一个值写回目标实例上该成员
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Set(object target, object value)
        {
        }
    }
}
