/*
 * Holds one project's name, description, watch items, simulation rules and logic-designer settings
 * as plain settable properties, so the main window can save it whole and hand each part back.
 */
using System.Collections.Generic;

namespace zenrelin.S7Simulator
{
    /// <summary>
    /// 项目：名称、描述与各面板的内容（监控项、仿真规则、PLC 逻辑状态）。
    /// 主窗体把它以 JSON 存为项目文件，打开时再交回各面板。
    /// </summary>
    public sealed class PlcProject
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public List<WatchItem> WatchItems { get; set; }
        public List<SimRule> Rules { get; set; }

        // PLC 逻辑设计器（默认值同 AppConfig）
        public string LogicSource { get; set; }
        /// <summary>
        /// These initializers apply only to a newly constructed project, and the list and string
        /// properties start out null.
        /// </summary>
        public int LogicScanMs { get; set; } = 100;
        public bool LogicEnabled { get; set; } = true;
        public string LadderJson { get; set; }
        public int LogicMode { get; set; } = 0;   // 0=指令表 1=梯形图
        public bool LogicMonitoring { get; set; } = true;
    }
}
