/*
 * An attribute that can be applied once per property or field and is marked inheritable, with a
 * JSON name and two handling settings that can be given as named arguments. Both constructors have
 * empty bodies, and the name-taking constructor discards its argument. Every getter returns null
 * or the default of its type, and every setter drops its value. So [JsonProperty("x",
 * NullValueHandling = ...)] still reads back Name as null and both handlings as their defaults.
 * NoInlining on each accessor keeps it a real call.
 */
using System;

namespace zenrelin.S7Simulator
{
    // 成员序列化设定：JSON 成员名、空值与默认值处理策略。
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    internal sealed class JsonPropertyAttribute : Attribute
    {
        /// <summary>
        /// The three private fields start at their type defaults: null for the name and default
        /// values for both handlings.
        /// </summary>
        private string _name;
        private NullValueHandling _nullValueHandling;
        private DefaultValueHandling _defaultValueHandling;

        // 构造 JsonPropertyAttribute 实例
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public JsonPropertyAttribute()
        {
        }

        // 以指定的 JSON 成员名构造
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public JsonPropertyAttribute(string name)
        {
        }

        // Name：序列化后的 JSON 成员名
        public string Name
        {
            // The getter returns null whatever was passed to the constructor or the setter.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return null; }
            // The setter discards value, so assigning Name has no visible effect.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set { }
        }

        // NullValueHandling：空值处理策略
        public NullValueHandling NullValueHandling
        {
            // The getter always yields default(NullValueHandling).
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return default(NullValueHandling); }
            // The setter discards value, so a named argument in the attribute usage is lost.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set { }
        }

        // DefaultValueHandling：默认值处理策略
        public DefaultValueHandling DefaultValueHandling
        {
            // The getter always yields default(DefaultValueHandling).
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return default(DefaultValueHandling); }
            // The setter discards value, like the other two setters.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set { }
        }
    }
}
