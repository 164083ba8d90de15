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
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;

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
                Make("מעיר", "DB1.DBC16", S7DataType.AsciiString, "缓冲件号(变长)"),
                Make("批号", "DB1.DBC64", S7DataType.AsciiString, "固定5 %16"),
                Make("设备名", "DB1.DBSTR160", S7DataType.S7String, "定长 %16"),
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
            w.Type = type;
            w.Remark = remark;
            return w;
        }

        /// <summary>
        /// Builds four rules whose feedback addresses are the first four word addresses of the
        /// watch list. The first two have an empty CoilAddress, the last two use the Bool at
        /// DB1.DBX200.0, and the third also reads the Bool at DB1.DBX200.1 as its discrete fault.
        /// </summary>
        private static List<SimRule> DefaultRules()
        {
            List<SimRule> list = new List<SimRule>();

            SimRule r0 = new SimRule();
            r0.Name = "温度爬坡(自动+手动兜底)";
            r0.Enabled = true;
            r0.FeedbackAddress = "DB1.DBW0";
            r0.Type = S7DataType.Int;
            r0.CoilAddress = "";   // 空=仅当PLC未写温度时自动爬坡(与PLC非同一DB时仍能生效); 按实际PLC程序改为 DB1.DBX200.0
            r0.FaultDiscreteAddress = "";
            r0.FaultAnalogAddress = "";
            r0.FaultAnalogThreshold = 0;
            r0.ValueWhenDisabled = 0;
            r0.TargetValue = 1000;
            r0.RampPerSecond = 80;
            r0.ConnectDelayMs = 2000;
            list.Add(r0);

            SimRule r1 = new SimRule();
            r1.Name = "转速(写PLC后高速,否则手动)";
            r1.Enabled = true;
            r1.FeedbackAddress = "DB1.DBW2";
            r1.Type = S7DataType.Int;
            r1.CoilAddress = "";   // 按实际PLC程序改为 DB1.DBX200.0
            r1.FaultDiscreteAddress = "";
            r1.FaultAnalogAddress = "";
            r1.FaultAnalogThreshold = 0;
            r1.ValueWhenDisabled = 0;
            r1.TargetValue = 3000;
            r1.RampPerSecond = 150;
            r1.ConnectDelayMs = 2000;
            list.Add(r1);

            SimRule r2 = new SimRule();
            r2.Name = "压力爬坡";
            r2.Enabled = true;
            r2.FeedbackAddress = "DB1.DBW4";
            r2.Type = S7DataType.Int;
            r2.CoilAddress = "DB1.DBX200.0";
            r2.FaultDiscreteAddress = "DB1.DBX200.1";
            r2.FaultAnalogAddress = "";
            r2.FaultAnalogThreshold = 0;
            r2.ValueWhenDisabled = 0;
            r2.TargetValue = 800;
            r2.RampPerSecond = 40;
            r2.ConnectDelayMs = 3000;
            list.Add(r2);

            SimRule r3 = new SimRule();
            r3.Name = "进度条(模拟分析仪)";
            r3.Enabled = true;
            r3.FeedbackAddress = "DB1.DBW6";
            r3.Type = S7DataType.Int;
            r3.CoilAddress = "DB1.DBX200.0";
            r3.FaultDiscreteAddress = "";
            r3.FaultAnalogAddress = "";
            r3.FaultAnalogThreshold = 0;
            r3.ValueWhenDisabled = 0;
            r3.TargetValue = 100;
            r3.RampPerSecond = 25;
            r3.ConnectDelayMs = 3000;
            list.Add(r3);

            return list;
        }

        public string ToDiskJson()
        {
            // Writes only the properties that are not ignored, so the output holds the seven
            // general settings and nothing from the watch list, the rules or the logic designer.
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }

        #region 解析 / 读写

        public static AppConfig Parse(string json)
        {
            // Missing properties keep their initializers. A document that is just the JSON literal
            // null deserializes to null, so the next line throws and Load turns that into
            // defaults.
            AppConfig c = Newtonsoft.Json.JsonConvert.DeserializeObject<AppConfig>(json);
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
