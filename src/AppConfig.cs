/*
 * Holds the simulator's settings, builds a default set of nine watched addresses and four ramp
 * rules, and converts the settings to and from indented JSON in a file beside the executable. Load
 * reads the file, passes the text to Parse, and falls back to CreateDefault when the file is
 * absent or parsing throws. Save writes ToDiskJson back to the file. Only properties without
 * JsonIgnore reach the file, so every other setting, including the watch list and the rules, is
 * rebuilt from initializers and defaults on each load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace zenrelin.S7Simulator
{
    /// <summary>本程序全部配置。持久化为 JSON。</summary>
    public sealed class AppConfig
    {
        /// <summary>
        /// These serialized settings keep their initializer values when the JSON omits them,
        /// because the deserializer only overwrites properties that are present.
        /// </summary>
        public bool Verbose { get; set; } = true;
        public bool AutoStart { get; set; } = true;
        public bool MinimizeToTray { get; set; } = true;
        public bool AutoRefresh { get; set; } = true;
        public int RefreshIntervalMs { get; set; } = 500;
        public int MaxLogLines { get; set; } = 3000;
        public bool PacketLogEnabled { get; set; } = true;   // 是否写入逐包通信日志文件
        public string LastProjectPath { get; set; }          // 上次打开/保存的项目文件，启动时再打开

        /// <summary>
        /// JsonIgnore keeps this property and every one below out of the file, so after Load their
        /// values always come from these initializers or from Parse.
        /// </summary>
        [JsonIgnore] public int Port { get; set; } = 102;
        [JsonIgnore] public int CpuIndex { get; set; } = 0;
        [JsonIgnore] public bool UseS7StringHeader { get; set; } = true;
        [JsonIgnore] public string StringEncoding { get; set; } = "ascii";
        [JsonIgnore] public int DbNumber { get; set; } = 1;
        [JsonIgnore] public int DbOffset { get; set; } = 0;
        /// <summary>
        /// The constructor leaves this and Rules null, so a bare new AppConfig() has no watch list
        /// until CreateDefault or Parse fills it.
        /// </summary>
        [JsonIgnore] public List<WatchItem> WatchItems { get; set; }
        [JsonIgnore] public List<SimRule> Rules { get; set; }

        // PLC 逻辑设计器
        [JsonIgnore] public string LogicSource { get; set; }
        [JsonIgnore] public int LogicScanMs { get; set; } = 100;
        [JsonIgnore] public bool LogicEnabled { get; set; } = true;
        [JsonIgnore] public string LadderJson { get; set; }
        [JsonIgnore] public int LogicMode { get; set; } = 0;   // 0=指令表 1=梯形图
        [JsonIgnore] public bool LogicMonitoring { get; set; } = true;
        [JsonIgnore] public bool LogicIntelliSense { get; set; } = true;

        public static string DefaultPath
        {
            // The path is resolved against the application base directory rather than the working
            // directory, so the file stays next to the executable whatever folder the process
            // starts in.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "simconfig.json"); }
        }

        public static AppConfig CreateDefault()
        {
            return new AppConfig { WatchItems = DefaultWatchItems(), Rules = DefaultRules() };
        }

        /// <summary>
        /// Returns a new list on each call, so a caller can edit its copy without changing the
        /// defaults handed out later.
        /// </summary>
        private static List<WatchItem> DefaultWatchItems()
        {
            return new List<WatchItem>
            {
                Make("温度", "DB1.DBW0", S7DataType.Int, "值/10 ℃"),
                Make("转速", "DB1.DBW2", S7DataType.Int, "值 rpm"),
                Make("压力", "DB1.DBW4", S7DataType.Int, "值/100 MPa"),
                Make("进度", "DB1.DBW6", S7DataType.Int, "0~100 %"),
                Make("件号", "DB1.DBB16", S7DataType.String, "缓冲件号(变长)"),
                Make("批号", "DB1.DBB64", S7DataType.String, "固定5 %16"),
                Make("设备名", "DB1.DBB160", S7DataType.String, "定长 %16"),
                Make("状态", "DB1.DBX200.0", S7DataType.Bool, ""),
                Make("报警", "DB1.DBX200.1", S7DataType.Bool, ""),
            };
        }

        /// <summary>
        /// Fills name, address, type and remark on a fresh WatchItem, which keeps the default list
        /// above short.
        /// </summary>
        private static WatchItem Make(string name, string address, S7DataType type, string remark)
        {
            WatchItem w = new WatchItem();
            w.Name = name;
            w.Address = address;
            w.DataType = type;
            w.Remark = remark;
            return w;
        }

        /// <summary>
        /// Builds four ramp rules on the first four word addresses of the watch list. Each adds
        /// its Step once per IntervalMs (one second); Max holds the value the ramp aims at.
        /// </summary>
        private static List<SimRule> DefaultRules()
        {
            List<SimRule> list = new List<SimRule>();

            SimRule r0 = new SimRule();
            r0.VariableName = "温度爬坡(自动+手动兜底)";
            r0.Enabled = true;
            r0.Address = "DB1.DBW0";
            r0.DataType = S7DataType.Int;
            r0.Kind = SimRuleKind.Ramp;
            r0.Max = 1000;
            r0.Step = 80;
            list.Add(r0);

            SimRule r1 = new SimRule();
            r1.VariableName = "转速(写PLC后高速,否则手动)";
            r1.Enabled = true;
            r1.Address = "DB1.DBW2";
            r1.DataType = S7DataType.Int;
            r1.Kind = SimRuleKind.Ramp;
            r1.Max = 3000;
            r1.Step = 150;
            list.Add(r1);

            SimRule r2 = new SimRule();
            r2.VariableName = "压力爬坡";
            r2.Enabled = true;
            r2.Address = "DB1.DBW4";
            r2.DataType = S7DataType.Int;
            r2.Kind = SimRuleKind.Ramp;
            r2.Max = 800;
            r2.Step = 40;
            list.Add(r2);

            SimRule r3 = new SimRule();
            r3.VariableName = "进度条(模拟分析仪)";
            r3.Enabled = true;
            r3.Address = "DB1.DBW6";
            r3.DataType = S7DataType.Int;
            r3.Kind = SimRuleKind.Ramp;
            r3.Max = 100;
            r3.Step = 25;
            list.Add(r3);

            return list;
        }

        public string ToDiskJson()
        {
            // Writes only the properties that are not ignored, so the output holds the general
            // settings and nothing from the watch list, the rules or the logic designer.
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        #region 解析 / 读写

        public static AppConfig Parse(string json)
        {
            // Missing properties keep their initializers. A document that is just the JSON literal
            // null deserializes to null, so the next line throws and Load turns that into
            // defaults.
            AppConfig c = JsonConvert.DeserializeObject<AppConfig>(json);
            // WatchItems and Rules are ignored by the serializer, so they are always null here and
            // are always replaced by fresh defaults.
            if (c.WatchItems == null) c.WatchItems = DefaultWatchItems();
            if (c.Rules == null) c.Rules = DefaultRules();
            // Zero or negative values from a hand-edited file are reset to the same numbers as the
            // initializers, so a RefreshIntervalMs of -1 becomes 500.
            if (c.RefreshIntervalMs <= 0) c.RefreshIntervalMs = 500;
            if (c.MaxLogLines <= 0) c.MaxLogLines = 3000;
            if (c.LogicScanMs <= 0) c.LogicScanMs = 100;
            // LadderJson is never read from the file, so it always ends up as the empty string
            // after Parse, while LogicSource stays null.
            if (c.LadderJson == null) c.LadderJson = "";
            return c;
        }

        public static AppConfig Load(string path)
        {
            // A missing file is not treated as an error: defaults are returned, and nothing is
            // written until Save is called.
            if (!File.Exists(path)) return CreateDefault();
            // The file is read outside the try, so an I/O failure such as a locked file reaches
            // the caller. Only errors raised inside Parse fall back to defaults.
            string text = File.ReadAllText(path, Encoding.UTF8);
            try
            {
                return Parse(text);
            }
            catch
            {
                // Any parse failure, malformed JSON included, discards the file's contents in
                // favour of defaults, and the file itself stays unchanged until the next Save.
                return CreateDefault();
            }
        }

        public void Save(string path)
        {
            // Overwrites the whole file as UTF-8, and because ignored properties are not written,
            // a save never keeps watch items or rules.
            File.WriteAllText(path, ToDiskJson(), Encoding.UTF8);
        }

        #endregion
    }
}
