using System;

namespace zenrelin.S7Simulator
{
    // 属性序列化排除：出现在属性上即表示该属性不参与 JSON 序列化与反序列化。
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    internal sealed class JsonIgnoreAttribute : Attribute
    {
        // 构造 JsonIgnoreAttribute 实例（属性序列化排除）
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public JsonIgnoreAttribute()
        {
        }
    }
}
