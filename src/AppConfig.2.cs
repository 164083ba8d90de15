/*
 * Holds the simulator's settings as private fields with initial values (port 102, a 1000 ms
 * refresh, 500 log lines, GB2312 text, DB 1 at offset 0, a default logic script). It exposes them
 * through public properties and through static create, parse and load methods plus instance
 * serialise and save methods. As written, each property getter returns a fixed literal instead of
 * reading its field, and each setter discards its value, so reads never reflect the fields or
 * earlier writes. The methods return null or do nothing, and the two list fields are filled from
 * helpers that return null.
 */
using System.Collections.Generic;

namespace zenrelin.S7Simulator
{
    /// <summary>
    /// Sealed, so no subclass can override or extend these members; any variation has to be built
    /// into this class itself.
    /// </summary>
    public sealed class AppConfig
    {
        /// <summary>
        /// Starts true; the Verbose getter returns true by its own literal and never reads this
        /// field, and the same holds for the three flags below.
        /// </summary>
        private bool verbose = true;

        private bool autoStart = true;

        private bool minimizeToTray = true;

        private bool autoRefresh = true;

        /// <summary>
        /// Refresh period in milliseconds, 1000 at construction; RefreshIntervalMs returns 0 and
        /// does not read it.
        /// </summary>
        private int refreshIntervalMs = 1000;

        /// <summary>
        /// Starts at 500; MaxLogLines returns 0 regardless of this value.
        /// </summary>
        private int maxLogLines = 500;

        private bool packetLogEnabled = true;

        /// <summary>
        /// Starts at 102, the ISO-on-TCP port that S7 connections use; the Port property returns 0
        /// and is excluded from JSON.
        /// </summary>
        private int port = 102;

        /// <summary>
        /// Starts at -1; CpuIndex returns 0 instead of this value.
        /// </summary>
        private int cpuIndex = -1;

        private bool useS7StringHeader = true;

        /// <summary>
        /// Name of the text encoding, GB2312 at construction; StringEncoding returns null instead
        /// of this name.
        /// </summary>
        private string stringEncoding = "GB2312";

        private int dbNumber = 1;

        /// <summary>
        /// Has no initializer, so it holds the int default 0.
        /// </summary>
        private int dbOffset;

        /// <summary>
        /// Filled by DefaultWatchItems during construction, which returns null, so the field is
        /// null once the constructor finishes; rules below gets null from DefaultRules the same
        /// way.
        /// </summary>
        private List<WatchItem> watchItems = DefaultWatchItems();

        private List<SimRule> rules = DefaultRules();

        /// <summary>
        /// Default logic script held as one string: a series of lines joined by \n, every one of
        /// which starts with //; LogicSource returns null and does not read it.
        /// </summary>
        private string logicSource = "// S7 仿真逻辑（独立运行，周期 LOOP reset）\n// 可直接覆盖 M/PE/PA/DB 地址值。\n// 变量：X1..X12（读 M1.0..M1.7 + MI.0..MI.3）\n// 指针：#计数器，数值：#字节数值，浮点：#浮点数值\n// 冒号声明：仅作注释；下行等价于 #计数器 := ++#计数器;\n//   计数器:SINT := ++#计数器;\n// S7 运算：+ - * /  → * 与 / 只作 MOD 使用\n// 比较：!= ~= <>  对函数：PE/PA/M/DB0.x 取址 | DB1{n} 计数器 | md10/ms10/wd10 读内存\n// 位操作：SHL SHR ROL ROR AND OR XOR NOT ^\n// 函数：SIN COS TAN ATAN LOG LOGE EXP SQRT SQR ABS HEX2BIN BIN2HEX FRAC INT MOD RND\n// 结构体：PACKED_STRUCT  (成员含 {string n})\n//  #g.s := 'hello'; 等价于 {string n} #g.s := W#16#0000 & #g.s; W#16#0000 & 动态字符数组\n//  S5TIME#5s_15ms\n//  t#:= t#+5m12ms; t#:= t#0m5s; 赖加数值 5m12ms, 5 信号常量 ; 减法运算必需要 0m:5s\n//  WORD#, DWORD#, INT#, DINT#, STRING[10]#, ^ 不允许跨越LOOP的出现；\n// {string n} #str := #str & #s2g; 等价于 #str := W#16#0000 & #str & #s2g;\n//  {string n} #str = #str[1:1] = ^^^#str[1:1] & #str[/:0],-15ms;\n//  {string n} #str := W#16#0000 & #str & #s2g;\n//  COPY '[出胶]%4' #str '[出胶]%4';\n//  {string n} #str := #str & #s2g; #i := COPY(1,#str,'[出胶]%4');  =1，字符串长度不够则失败#i 则为0；#iLen := LEN(#str)\n//  #sCRLF := BYTE_TO_HEX(#i);\n//  [出胶] -> [出胶]%4\n//  PACKED_CALL: PACKED_VAR.function(..) -> FunctionList.function(packed var, ...)，用于动态增减函数时的编码设计。\n//  PACKED_WHEN(....上面的逻辑.....){10 ms} -> PackedWhen(...,10ms) 用于异步触发逻辑\n//  {log 'Hello';}等价于{log 'Hello'; notify;}\n//  {notify;}不在右侧计算中，必定写成独立的一句。\n//  {log 'Hello'; notify;}等价于{log,Hello,} LOG(1,PACKED_VAR,Hello) LOG(2,PACKED_VAR,\"\") LOG(3,Hello,\"\") notify;\n//  {log 'Hello'; notify; exitif;}等价于{log,Hello,} LOG(1,PACKED_VAR,Hello) LOG(2,PACKED_VAR,\"\") LOG(3,Hello,\"\") notify; exitif;\n// ^(^^+1)-1 等价于  PE0.0 < #i[1]  生成 db1100 和 db1600 (可另存中间表达式EXPR(db1100,db1600))\n// NOT(PE0.0|PE0.1 OR  PE0.2 XOR PE0.3 AND PE0.4) -> PE0.0 OR NOT(PE0.0) OR  PE0.2 OR PE0.3 AND NOT(PE0.4)\n// {string n} #str = #str | COPY('FOUP_ID_'+Padding(2,(sp3+1)),1,3)+'_'+Padding(3,sp202)+'_'+Padding(5,sp111)+'_'+Padding(2,sp112);\n";

        /// <summary>
        /// Scan cycle of 100 ms at construction; LogicScanMs returns 0.
        /// </summary>
        private int logicScanMs = 100;

        /// <summary>
        /// Unset, so false; the LogicEnabled getter returns true, the opposite of this field's
        /// starting value.
        /// </summary>
        private bool logicEnabled;

        /// <summary>
        /// These four fields hold null, 0, false and false after construction, while their
        /// properties return null, 0, true and true.
        /// </summary>
        private string ladderJson;

        private int logicMode;

        private bool logicMonitoring;

        private bool logicIntelliSense;

        /// <summary>
        /// Reads always give true and writes have no effect, whatever the verbose field holds;
        /// every settable property in the class follows this pattern of a literal getter and an
        /// empty setter.
        /// </summary>
        public bool Verbose
        {
            // NoInlining stops the JIT from inlining this accessor, so each call runs as its own
            // method and shows in stack traces; every accessor and method in the class carries it.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return true; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set { }
        }

        public bool AutoStart
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return true; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set { }
        }

        public bool MinimizeToTray
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return true; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set { }
        }

        public bool AutoRefresh
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return true; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set { }
        }

        /// <summary>
        /// Returns 0 although the backing field starts at 1000.
        /// </summary>
        public int RefreshIntervalMs
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return 0; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set { }
        }

        public int MaxLogLines
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return 0; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set { }
        }

        public bool PacketLogEnabled
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return true; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set { }
        }

        /// <summary>
        /// JsonIgnore on this and on every later instance property keeps them out of JSON handled
        /// by a serializer that honours the attribute, so only the seven instance properties above
        /// take part.
        /// </summary>
        [JsonIgnore]
        public int Port
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return 0; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set { }
        }

        [JsonIgnore]
        public int CpuIndex
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return 0; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set { }
        }

        [JsonIgnore]
        public bool UseS7StringHeader
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return true; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set { }
        }

        /// <summary>
        /// Returns null for any prior set, so no encoding name is ever handed out through it.
        /// </summary>
        [JsonIgnore]
        public string StringEncoding
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return null; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set { }
        }

        [JsonIgnore]
        public int DbNumber
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return 0; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set { }
        }

        [JsonIgnore]
        public int DbOffset
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return 0; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set { }
        }

        /// <summary>
        /// Returns null and the setter drops any list passed in, so the watchItems field is reached
        /// only from inside the class.
        /// </summary>
        [JsonIgnore]
        public List<WatchItem> WatchItems
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return null; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set { }
        }

        /// <summary>
        /// Returns null; the rules field, itself null after construction, is never read here.
        /// </summary>
        [JsonIgnore]
        public List<SimRule> Rules
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return null; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set { }
        }

        [JsonIgnore]
        public string LogicSource
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return null; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set { }
        }

        [JsonIgnore]
        public int LogicScanMs
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return 0; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set { }
        }

        [JsonIgnore]
        public bool LogicEnabled
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return true; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set { }
        }

        /// <summary>
        /// Ladder data as a JSON string; returns null, and the next three one-line properties
        /// return 0, true and true.
        /// </summary>
        [JsonIgnore] public string LadderJson { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] get { return null; } [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] set { } }
        [JsonIgnore] public int LogicMode { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] get { return 0; } [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] set { } }
        [JsonIgnore] public bool LogicMonitoring { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] get { return true; } [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] set { } }
        [JsonIgnore] public bool LogicIntelliSense { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] get { return true; } [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] set { } }

        /// <summary>
        /// Static and read-only; returns null, so there is no default path to pass to Load or Save.
        /// </summary>
        public static string DefaultPath
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return null; }
        }

        /// <summary>
        /// Returns null; no AppConfig instance is built.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static AppConfig CreateDefault()
        {
            return null;
        }

        /// <summary>
        /// Called by the watchItems initializer; returns null, which is what that field receives.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static List<WatchItem> DefaultWatchItems()
        {
            return null;
        }

        /// <summary>
        /// Takes a name, address, S7DataType and remark and returns null without reading any of
        /// them.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static WatchItem Make(string name, string address, S7DataType type, string remark)
        {
            return null;
        }

        /// <summary>
        /// Called by the rules initializer; returns null, so rules is null after construction.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static List<SimRule> DefaultRules()
        {
            return null;
        }

        /// <summary>
        /// Returns null; none of the fields are read or serialised.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string ToDiskJson()
        {
            return null;
        }

        /// <summary>
        /// Ignores the json argument and returns null for every input, including null or empty
        /// text.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static AppConfig Parse(string json)
        {
            return null;
        }

        /// <summary>
        /// Ignores path and returns null; no file is opened.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static AppConfig Load(string path)
        {
            return null;
        }

        /// <summary>
        /// Body is empty: the path is not read and nothing is written, whatever it holds.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Save(string path)
        {
        }
    }
}
