/*
 * Holds one watched address and tracks its displayed value: Reparse turns Address into a parsed
 * S7Address or an error text, and Refresh reads the current value from PlcMemory, keeping the old
 * value and a timestamp whenever it changes.
 */
using System;
using System.Text;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    // 观测变量:显示当前值,不写入任何数据
    public sealed class WatchItem
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public S7DataType DataType { get; set; } = S7DataType.Word;
        public int StringLength { get; set; } = 16;
        public string StringEncodingName { get; set; } = "utf-8";
        public string Remark { get; set; }

        [JsonIgnore] public string Value { get; set; } = "";
        [JsonIgnore] public string PreviousValue { get; set; } = "";
        [JsonIgnore] public DateTime ChangedAt { get; set; } = DateTime.MinValue;
        [JsonIgnore] public S7Address Parsed { get; set; }
        [JsonIgnore] public string Error { get; set; }

        /// <summary>
        /// Clears Error first so a successful parse leaves no stale message; a failed parse nulls
        /// Parsed so Refresh retries parsing on its next call.
        /// </summary>
        public void Reparse()
        {
            try
            {
                Error = null;
                Parsed = S7Address.Parse(Address, DataType, StringLength);
            }
            catch (SystemException ex)
            {
                Parsed = null;
                Error = "地址错误:" + ex.Message;
            }
        }

        // 纯粹读当前值,不改任何数据
        public bool Refresh(PlcMemory memory, bool s7StringHeader)
        {
            // Parses lazily; false means the address is still invalid and Error already says why.
            if (Parsed == null) Reparse();
            if (Parsed == null) return false;
            try
            {
                string value = memory.Read(Parsed, this, s7StringHeader);
                // Only a differing value moves Value into PreviousValue and stamps ChangedAt, so
                // ChangedAt marks the last change, not the last read.
                if (value != Value)
                {
                    PreviousValue = Value;
                    Value = value;
                    ChangedAt = DateTime.Now;
                }
                Error = null;
            }
            catch (SystemException ex) { this.Error = ex.Message; return false; }
            return true;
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
