namespace zenrelin.S7Simulator
{
    /// <summary>TIA 项目里的一个 PLC：名称与 Openness 的 PlcSoftware 对象。</summary>
    internal sealed class PlcUnit
    {
        public string Name;
        /// <summary>所在 TIA 项目的名称。</summary>
        public string ProjectName;
        /// <summary>Openness 的 PlcSoftware（经反射调用，程序不引用 Siemens.Engineering）。</summary>
        public object Software;

        public override string ToString() { return Name; }
    }
}
