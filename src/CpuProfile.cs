namespace zenrelin.S7Simulator
{
    /// <summary>
    /// CPU 行为和握手差异
    /// </summary>
    public static class CpuProfile
    {
        /// <summary>获取CPU 类型对应的显示名称</summary>
        public static string DisplayName(SimCpuType type)
        {
            switch (type)
            {
                case SimCpuType.S7200Smart: return "S7-200 SMART";
                case SimCpuType.S7300: return "S7-300";
                case SimCpuType.S7400: return "S7-400";
                // S71200, S71500, S71200G2 and any value not listed above display as S7-1200 / S7-1500.
                default: return "S7-1200 / S7-1500";
            }
        }

        /// <summary>
        /// 最大PDU 长度
        /// </summary>
        public static int MaxPduLength(SimCpuType type) { return 960; }

        /// <summary>使用机架/插槽编码 TSAP 的CPU：S7-1200/1500、S7-200 SMART。</summary>
        public static bool UsesRackSlotTsap(SimCpuType type)
        {
            // S7-300 and S7-400 return false.
            return type != SimCpuType.S7300 && type != SimCpuType.S7400;
        }


        /// <summary>描述连接TSAP。</summary>
        public static string DescribeTsap(byte[] tsap)
        {
            // With fewer than two bytes, the result is a dash placeholder.
            if (tsap == null || tsap.Length < 2) return "—";
            // The second byte packs the rack into its top 3 bits and the slot into its low 5
            // bits. For example, 0x01 gives rack 0, slot 1, and 0x23 gives rack 1, slot 3.
            int rack = tsap[1] >> 5, slot = tsap[1] & 0x1F;
            string peer = "，本端 机架 " + rack + "/槽 " + slot;
            // The first byte selects the label. Only the 0x01 and 0x02 branches append the
            // rack/slot suffix.
            switch (tsap[0])
            {
                case 0x01: return "PG" + peer;
                case 0x02: return "OP/HMI" + peer;
                case 0x03: return "S7 基本（S7-300/400 语法）";
                default: return "S7 基本通信 (0x" + tsap[0].ToString("X2") + ")";
            }
        }

        /// <summary>获取所有CPU 类型的显示名称（硬件编辑器下拉使用，顺序固定）</summary>
        public static string[] AllNames()
        {
            // This order must match FromIndex and the indices returned by CpuModel.Resolve,
            // because the dropdown position is the shared key.
            return new string[]
            {
                DisplayName(SimCpuType.S71200),
                DisplayName(SimCpuType.S7300),
                DisplayName(SimCpuType.S7400),
                DisplayName(SimCpuType.S7200Smart),
            };
        }

        /// <summary>按下拉顺序（0=S7-1200/1500，1=S7-300，2=S7-400，3=S7-200 SMART）</summary>
        public static SimCpuType FromIndex(int index)
        {
            switch (index)
            {
                case 1: return SimCpuType.S7300;
                case 2: return SimCpuType.S7400;
                case 3: return SimCpuType.S7200Smart;
                // Any index outside 1..3 falls back to S7-1200/1500, including CpuModel.Unknown
                // (-1).
                default: return SimCpuType.S71200;
            }
        }
    }
}
