using System;
using System.Collections.Generic;

namespace zenrelin.S7Simulator
{
    /// <summary>
    /// 一个内部块（FB/FC 类型或 OB）：参数（返回值+I/O/InOut）+ 局部变量(Static/Temp)+ 体。
    /// OB 没有参数/静态，只有 Temp。体里可调前面定义的 FB/FC，并读写 I/Q/M。
    /// </summary>
    internal sealed class LogicBlock
    {
        public string Name;            // 块名
        public string Type;            // "FB" | "FC" | "OB"
        public BlockStmt Body;
        public List<LogicVar> LocalVars; // 局部变量：Kind ∈ Input/Output/InOut/Static/Temp/Return

        /// <summary>块实现体 = StructuredText 原文。</summary>
        public string Impl;
        /// <summary>
        /// An FB named Motor gives "FB:Motor". Case is kept as written, unlike the case-insensitive
        /// lookups.
        /// </summary>
        public string Key { get { return Type + ":" + Name; } }

        public LogicVar FindLocal(string name)
        {
            // Matching ignores case and the first match wins. A null name matches nothing.
            if (LocalVars == null) return null;
            for (int i = 0; i < LocalVars.Count; i++)
                if (LocalVars[i].Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return LocalVars[i];
            return null;
        }

        /// <summary>取指定 Kind 的局部变量（保序）。</summary>
        public List<LogicVar> LocalsOf(string kind)
        {
            // Always returns a fresh list, which is empty when LocalVars is null or no kind
            // matches.
            var list = new List<LogicVar>();
            if (LocalVars != null)
                for (int i = 0; i < LocalVars.Count; i++)
                    if (LocalVars[i].Kind.Equals(kind, StringComparison.OrdinalIgnoreCase))
                        list.Add(LocalVars[i]);
            return list;
        }
    }

    /// <summary>
    /// 编译产物：变量表 + 语句树 + 内部块索引。
    /// </summary>
    internal sealed class LogicProgram
    {
        public List<LogicVar> Vars;
        public BlockStmt Body;
        public string Source;         // 原始 StructuredText，调试用

        /// <summary>本程序定义的 FB/FC/OB 集合（顺序 = 定义顺序，被调块须先定义）。程序体里的 Call 走它查块。</summary>
        public List<LogicBlock> Blocks;
        private Dictionary<string, LogicBlock> _blockIndex; // 按名字（大小写不敏感）索引块

        /// <summary>按名字（大小写不敏感）查一个内部块。</summary>
        public LogicBlock FindBlock(string name)
        {
            if (Blocks == null || name == null) return null;
            // The index is built once, on the first lookup, so blocks added to Blocks afterwards
            // are not found. With duplicate names the later block wins.
            if (_blockIndex == null)
            {
                _blockIndex = new Dictionary<string, LogicBlock>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < Blocks.Count; i++)
                    _blockIndex[Blocks[i].Name] = Blocks[i];
            }
            LogicBlock b;
            return _blockIndex.TryGetValue(name, out b) ? b : null;
        }

        /// <summary>
        /// 列出本程序读写的所有地址键（初始化/commit 时用来保证 Db/M 条目存在）。
        /// 地址变量的键 = LogicTypes.Key(Address)；M 区数值变量每字节一个键。
        /// </summary>
        public List<string> GetAddressKeys()
        {
            var keys = new List<string>();
            // Vars must be set before this is called; a null Vars throws here.
            for (int i = 0; i < Vars.Count; i++)
            {
                LogicVar v = Vars[i];
                if (v.Address == null) continue;
                // M 区非位的数值变量占连续多字节，每字节建一个 M 键。
                if (v.Type != LogicVarType.Bool && v.Address.Area == PlcMemory.AreaM)
                {
                    // A Real or DInt at byte 10 yields M keys for bytes 10, 11, 12 and 13. Keys are
                    // not deduplicated, so overlapping variables add the same key twice.
                    int width = PlcRuntime.Width(v.Type);
                    for (int j = 0; j < width; j++)
                        keys.Add(LogicTypes.Key(new S7Address { Area = v.Address.Area, ByteOffset = v.Address.ByteOffset + j }));
                    continue;
                }
                keys.Add(LogicTypes.Key(v.Address));
            }
            return keys;
        }
    }

    /// <summary>编译结果：成功则带语句树与变量表，否则列出行级诊断。</summary>
    internal sealed class LogicCompileResult
    {
        public bool Success;
        public LogicProgram Program;
        public List<LogicDiagnostic> Errors;
        public List<LogicDiagnostic> Warnings;        // 非阻断提示（语法可接受但语义可疑，如 S5TIME 无前缀）
    }
}
