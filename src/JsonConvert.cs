/*
 * A static JSON facade with two SerializeObject overloads, one of which also takes a Formatting,
 * and two DeserializeObject overloads, one generic and one that takes a runtime Type. As written,
 * every method ignores its arguments and returns null or default(T). NoInlining on each method
 * keeps every call a real call at runtime.
 */
using System;

namespace zenrelin.S7Simulator
{
    // JSON 静态门面：对象与 JSON 字符串之间的转换。
    internal static class JsonConvert
    {
        // 以默认格式输出 JSON 字符串
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string SerializeObject(object value)
        {
            // Returns null for any value, including a null value.
            return null;
        }

        // 按给定格式把 .NET 值对象序列化为 JSON 字符串
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string SerializeObject(object value, Formatting formatting)
        {
            // Returns null whatever formatting is passed.
            return null;
        }

        // 泛型反序列化：把 JSON 字符串还原为指定类型的实例
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static T DeserializeObject<T>(string json)
        {
            // default(T) is null for reference and nullable types and the zero value for value
            // types, e.g. DeserializeObject<int>("5") yields 0.
            return default(T);
        }

        // 按目标类型把 JSON 文本反序列化为对象
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static object DeserializeObject(string json, Type type)
        {
            // Returns null for any type, so casting the result to a value type, e.g. (int)result,
            // throws NullReferenceException.
            return null;
        }
    }
}
