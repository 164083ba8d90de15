using System;
using System.Text;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    // 触发/仿真规则
    public sealed class SimRule
    {
        public string Address { get; set; } = "DB1.DBW0";
        public string VariableName { get; set; }
        public bool Enabled { get; set; } = true;
        public S7DataType DataType { get; set; } = S7DataType.Word;
        public SimRuleKind Kind { get; set; } = SimRuleKind.Fixed;
        public double Min { get; set; } = 0;
        public double Max { get; set; } = 100;
        public double FixedValue { get; set; } = 0;
        public double Step { get; set; } = 1;
        public double PeriodSeconds { get; set; } = 10;
        public int IntervalMs { get; set; } = 1000;
        public int StringLength { get; set; } = 16;
        public string StringEncodingName { get; set; } = "utf-8";
        public string Remark { get; set; }

        /// <summary>
        /// Parsed from Address on each read, as WatchItem.Reparse does; a bad address throws
        /// FormatException, which the engine records in Error.
        /// </summary>
        [JsonIgnore] public S7Address Parsed { get { return S7Address.Parse(Address, DataType, StringLength); } }
        /// <summary>
        /// This is the running total for Ramp rules. It is not saved, so it starts again at 0
        /// after loading.
        /// </summary>
        [JsonIgnore] public double Current { get; set; }
        /// <summary>
        /// MinValue makes the rule due on the first tick after it is created or loaded.
        /// </summary>
        [JsonIgnore] public DateTime LastRun { get; set; } = DateTime.MinValue;
        [JsonIgnore] public string LastValue { get; set; } = "";
        [JsonIgnore] public string Error { get; set; }
        /// <summary>
        /// This counts only successful writes. A failed write sets Error instead.
        /// </summary>
        [JsonIgnore] public long WriteCount { get; set; } = 0;

        public string KindName
        {
            // Any kind other than the first three shows the increment label.
            get { return Kind == SimRuleKind.Fixed ? "固定值" : Kind == SimRuleKind.Random ? "随机" : Kind == SimRuleKind.Sine ? "正弦" : "递增"; }
        }

        /// <summary>清除运行态（编辑后）：递增从 0 重新开始，下一轮立即写入</summary>
        public void ClearOutput()
        {
            Current = 0;
            LastRun = DateTime.MinValue;
            LastValue = "";
            Error = null;
        }

        public Encoding GetEncoding()
        {
            return S7ValueCodec.ParseStringEncoding(StringEncodingName);
        }

        public string GetEncodingLabel()
        {
            return PlcMemory.EncodingLabel(StringEncodingName);
        }
    }
}
