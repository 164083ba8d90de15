/*
 * Defines data blocks as a numbered list of members, each with an offset and bit number and, for
 * BOOL members, an optional address string.
 */
using System;
using System.Collections.Generic;

namespace zenrelin.S7Simulator
{
    /// <summary>数据块（DB/SDB...）结构中的一个成员/区段。整型成员序列化偏移 off，BOOL 成员序列化 addr。</summary>
    internal sealed class LsDbMember
    {
        [JsonProperty("name")] public string Name;
        [JsonProperty("type")] public string Type;       // BOOL|INT|WORD|DWORD|REAL|S7STRING|ARRAY|STRUCT
        [JsonProperty("addr", NullValueHandling = NullValueHandling.Ignore)] public string Address; // BOOL 成员：DB2.0.4
        [JsonProperty("off")] public int Offset;          // 整型/字节/结构起点偏移
        [JsonProperty("bit")] public int Bit;             // BOOL 在所在字节里的位号
        public LsDbMember Clone() { return (LsDbMember)MemberwiseClone(); }
    }

    /// <summary>数据块定义（新建对话框的产物）：DB 号与成员表。</summary>
    internal sealed class LsDataBlock
    {
        [JsonProperty("name")]    public string Name;
        [JsonProperty("num")]     public int Number;
        [JsonProperty("members")] public List<LsDbMember> Members;
        public string Tag { get { return "DB" + Number + "[结构]"; } }
        /// <summary>
        /// The copy gets its own Members list, but that list holds the same member objects, so
        /// edits to a member show in both blocks.
        /// </summary>
        public LsDataBlock Clone() { var d = (LsDataBlock)MemberwiseClone(); d.Members = Members == null ? null : new List<LsDbMember>(Members); return d; }
    }
}
