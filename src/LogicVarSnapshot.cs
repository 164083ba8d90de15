/*
 * Holds one variable's name, address, type, value and key, each as text.
 */
namespace zenrelin.S7Simulator
{
    // 变量快照
    internal sealed class LogicVarSnapshot
    {
        public string Name;
        public string Address;
        public string Type;
        public string Value;
        public string Key;
    }
}
