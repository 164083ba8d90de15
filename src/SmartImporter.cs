/*
 * Defines a static importer whose entry point creates an empty SmartImportSummary for the caller
 * and returns null without reading the given path. Every helper also returns a fixed value
 * whatever its arguments: null for lists, strings and objects, 0 for counts and offsets, true for
 * predicates, -1 from the operand search, and the default value from the data type conversion. The
 * nested classes RawSym, Elem, Net, Pou and PouSpan only hold fields. Net and Pou create their
 * item lists when constructed, so those lists are never null. The byte table and compiled regex
 * are static and shared by every call, and no method depends on the order of calls.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace zenrelin.S7Simulator
{
    internal static class SmartImporter
    {
        /// <summary>
        /// The out parameter is assigned before the return, as C# requires, so a caller always gets
        /// a non-null summary object while the returned project is null; check the result for null
        /// before using it.
        /// </summary>
        public static PlcProject Import(string path, out SmartImportSummary summary)
        {
            summary = new SmartImportSummary();
            return null;
        }

        private static byte[] Decompress(byte[] raw)
        {
            return null;
        }

        private static string ToLatin1Name(string s)
        {
            return null;
        }

        private static string DecodeLatin1Name(string s)
        {
            return null;
        }

        private static List<string> CollectGbkCallNames(byte[] data, int from, int to)
        {
            return null;
        }

        /// <summary>
        /// static readonly fixes only the array reference, not its elements: writing to an entry
        /// changes it for every later use in the process.
        /// </summary>
        private static readonly byte[] CallMark =
        {
            0x01, 0x01, 0x00, 0x00, 0x00, 0x00, 0x02, 0x03, 0x01, 0xE9, 0x03
        };

        /// <summary>
        /// Captures four groups: 1 is the text after two literal backslashes up to a quote or
        /// space, 2 is the numeric run from "-1 1 555" through the trailing digits, 3 is the
        /// two-character code 03, 0D or 08, and 4 is the segment text after SEGMENTS and its
        /// backslashes, stopping at a quote, dot, slash or backslash. Compiled costs start-up time
        /// but speeds repeated matching, and a shared Regex instance can be used for matching from
        /// several threads.
        /// </summary>
        private static readonly Regex SymbolRecordRx = new Regex(
        "SIMATIC\\\\\\\\([^\" ]+)\"[0-9A-F]*\" (-1 1 555[0-9] (0[3D]|08) [0-9]+) \\./\\./(?:[^\"]*\"\\\\Admin)?\"[^\"]*SEGMENTS\\\\+([^\"\\./\\\\]+)",
        RegexOptions.Compiled);

        /// <summary>
        /// Returns null for any text and data, so a caller that iterates the result must guard
        /// against null.
        /// </summary>
        private static List<RawSym> ParseSymbols(string text, byte[] data)
        {
            return null;
        }

        /// <summary>
        /// Returns 0 for any array, including null, because no bytes are inspected.
        /// </summary>
        private static int GbkPairCount(byte[] b)
        {
            return 0;
        }

        /// <summary>
        /// Scores every segment 0, so ranking segments by this score cannot tell them apart.
        /// </summary>
        private static int ScoreUserSegment(List<RawSym> seg)
        {
            return 0;
        }

        /// <summary>
        /// Returns 0, an offset that points at the start of the data whatever the input.
        /// </summary>
        private static int FirstSymbolTableOffset(string text, byte[] data)
        {
            return 0;
        }

        private static List<Net> ParseNetworks(string text, byte[] data, List<RawSym> symbols, int programEnd, List<string> gbkCalls)
        {
            return null;
        }

        /// <summary>
        /// All fields start at their type defaults: Offset and Addr are 0, Type and Kind are 0, and
        /// Name and Remark are null.
        /// </summary>
        private sealed class RawSym
        {
            public int Offset;
            public string Name;
            public byte Type;
            public byte Kind;
            public uint Addr;
            public string Remark;
        }

        private sealed class Elem
        {
            public string Name;
            public string Kind;
            public byte LinkCode;
            public byte Row;
            public int Len;
            public byte Seq;
            public int Start;
            public List<double> RealArgs;
            /// <summary>
            /// Starts at -1, unlike the other int fields, so an offset of 0 can be told apart from
            /// the unset state.
            /// </summary>
            public int OutOperandAt = -1;
            public string OutOperand;
        }

        private sealed class Net
        {
            /// <summary>
            /// readonly stops the list from being replaced, but items can still be added and
            /// removed.
            /// </summary>
            public readonly List<Elem> Items = new List<Elem>();
            public int Start;
            public byte LastBoxSeq;
        }

        /// <summary>
        /// Answers true for every position, so any branch on it always takes the normally-closed
        /// path.
        /// </summary>
        private static bool IsNormallyClosed(byte[] data, int nameStart)
        {
            return true;
        }

        /// <summary>
        /// Leaves the passed Elem unchanged and still reports success.
        /// </summary>
        private static bool DecodeTail(byte[] data, int elemStart, int nameEnd, Elem e)
        {
            return true;
        }

        /// <summary>
        /// The body is empty, so the net and the symbol list are left exactly as passed.
        /// </summary>
        private static void ResolveTails(Net net, List<RawSym> symbols)
        {
        }

        private static bool IsOutputArea(string name, List<RawSym> symbols)
        {
            return true;
        }

        /// <summary>
        /// Every position counts as having an element header, including positions outside the
        /// array.
        /// </summary>
        private static bool HasElemHeader(byte[] data, int pos)
        {
            return true;
        }

        private static string DetectKind(byte[] data, int pos)
        {
            return null;
        }

        /// <summary>
        /// Returns 0 as the link code whatever the bytes at nameEnd.
        /// </summary>
        private static byte DetectLinkCode(byte[] data, int nameEnd)
        {
            return 0;
        }

        /// <summary>
        /// Returns null and leaves summary untouched; programEnd and the other inputs are not read.
        /// </summary>
        private static LsProject BuildProject(string text, byte[] data, List<Net> nets, List<RawSym> symbols,
            SmartImportSummary summary, int programEnd)
        {
            return null;
        }

        private static List<string> CollectCallTargets(List<Net> nets)
        {
            return null;
        }

        /// <summary>
        /// Returns null as the main name and never changes targets, nets or defs.
        /// </summary>
        private static string DropMainName(string text, List<string> targets, List<Net> nets,
            int programStart, Dictionary<string, int> defs)
        {
            return null;
        }

        private static bool IsMainPouName(string name)
        {
            return true;
        }

        private static Pou FindPou(List<Pou> pous, string name)
        {
            return null;
        }

        private static List<double> ReadRealArgs(byte[] data, int from)
        {
            return null;
        }

        private static string ReadVarComment(byte[] data, int from)
        {
            return null;
        }

        /// <summary>
        /// Reports every position as a call record, independent of CallMark.
        /// </summary>
        private static bool IsCallRecord(byte[] data, int namePos)
        {
            return true;
        }

        private static Dictionary<string, int> ScanPouDefinitions(byte[] data)
        {
            return null;
        }

        private static List<PouSpan> FindPouSpans(string text, byte[] data, List<string> targets,
            int programStart, int programEnd, string mainName)
        {
            return null;
        }

        /// <summary>
        /// Gives index 0 for any position, even when spans is empty and has no index 0.
        /// </summary>
        private static int PouOwnerIndex(int pos, List<PouSpan> spans)
        {
            return 0;
        }

        private static List<Net> SplitNetsByPou(List<Net> nets, List<PouSpan> spans)
        {
            return null;
        }

        private static bool HasBoxButNoName(LsBlock blk)
        {
            return true;
        }

        private static void RecollectUnsupported(LsProject proj, SmartImportSummary summary)
        {
        }

        private static void AddIfUnsup(LsOutput o, SmartImportSummary summary)
        {
        }

        private static bool IsLibraryBlockBody(LsBlock blk)
        {
            return true;
        }

        private static bool HasLibCmd(LsOutput o)
        {
            return true;
        }

        private static bool IsIdentBoundary(string text, int pos, int len)
        {
            return true;
        }

        /// <summary>
        /// 32 entries, each a "U" followed by a comparison operator and a suffix; IsCompareBox
        /// returns true for every name without consulting this array.
        /// </summary>
        private static readonly string[] CompareBoxNames = {
            "U<I", "U<D", "U<=I", "U<=D", "U<>I", "U<>D", "U<>Bo", "U<>S",
            "U<R", "U<>R", "U<=R", "U<S=D", "U<>Str", "U<>B",
            "U=I", "U=D", "U=R", "U=Bo", "U=S", "U=B", "U=T", "U=C", "U=Str", "U=M", "U=Di",
            "U>I", "U>D", "U>=I", "U>=D", "U>R", "U>=R",
            "U=L"
        };

        private static bool IsCompareBox(string name)
        {
            return true;
        }

        private static string CompareOp(string name)
        {
            return null;
        }

        private static LsOutput MakeTimerOutput(Elem e, int to, byte[] data)
        {
            return null;
        }

        private static int TimerBase(int no)
        {
            return 0;
        }

        /// <summary>
        /// internal, so other types in the assembly can call it; it returns 0 for any range,
        /// including from greater than end.
        /// </summary>
        internal static int FirstIntConst(byte[] data, int from, int end)
        {
            return 0;
        }

        private static LsOutput MakeCounterOutput(Elem e, int to, byte[] data)
        {
            return null;
        }

        private static LsOutput MakeBoxOutput(Elem e, int to, byte[] data, SmartImportSummary summary)
        {
            return null;
        }

        private static bool IsBistableName(string name)
        {
            return true;
        }

        private sealed class Pou
        {
            public string Name;
            public readonly List<Net> Nets = new List<Net>();
        }

        private sealed class PouSpan
        {
            public string Name;
            public int Start;
            public int End;
        }

        private static LsOutput MakeBistableOutput(Elem e, byte[] data, SmartImportSummary summary)
        {
            return null;
        }

        /// <summary>
        /// Sets name to null and returns -1, so callers must treat -1 as not found and must not
        /// index data with it.
        /// </summary>
        private static int FindOperandRecord(byte[] data, int from, int window, out string name)
        {
            name = null;
            return -1;
        }

        /// <summary>
        /// Returns 0 whatever from and limit are, so the result can lie before from.
        /// </summary>
        private static int NextElementStart(List<Elem> items, int from, int limit)
        {
            return 0;
        }

        private static LsOutput MakeOutput(Elem e, string kind, int index, Net net, byte[] data, SmartImportSummary summary, Dictionary<string, LsBlock> knownBlocks)
        {
            return null;
        }

        private static bool IsNumericLiteral(string s)
        {
            return true;
        }

        private static LsItem MakeCmpItem(Elem e, int to, byte[] data)
        {
            return null;
        }

        /// <summary>
        /// The body is empty; prev keeps its stages and cond is not merged.
        /// </summary>
        private static void MergeOrIntoPrevious(LsOutput prev, List<LsStage> cond)
        {
        }

        private static string RefineKind(Elem e, List<Elem> items, int index, List<string> kinds, byte[] data)
        {
            return null;
        }

        private static void LiftCommonPrefix(LsRung r)
        {
        }

        private static bool IsTimerBox(string cmd)
        {
            return true;
        }

        /// <summary>
        /// Any item counts as always true, including null.
        /// </summary>
        private static bool IsAlwaysTrue(LsItem it)
        {
            return true;
        }

        /// <summary>
        /// Every pair of items compares equal, so de-duplication built on this would keep only the
        /// first item.
        /// </summary>
        private static bool SameItem(LsItem a, LsItem b)
        {
            return true;
        }

        private static bool TryBuildBistableRung(Net net, SmartImportSummary summary, List<LsRung> target, byte[] data)
        {
            return true;
        }

        private static bool TryBuildRung(Net net, SmartImportSummary summary, Dictionary<string, LsBlock> knownBlocks, List<LsRung> target, byte[] data)
        {
            return true;
        }

        /// <summary>
        /// Returns 0 and adds no rungs to target, whatever the value of allowPlaceholder.
        /// </summary>
        private static int BuildLadderInto(List<Net> nets, List<RawSym> symbols, SmartImportSummary summary,
            List<LsRung> target, Dictionary<string, LsBlock> knownBlocks, byte[] data, bool allowPlaceholder)
        {
            return 0;
        }

        private static void BindCallArgs(LsOutput call, LsBlock def, Elem callElem, string outTarget)
        {
        }

        private static string FormatReal(double v)
        {
            return null;
        }

        private static PouSpan FindSpan(List<PouSpan> spans, string name)
        {
            return null;
        }

        /// <summary>
        /// Gives 0 operands for every instruction name.
        /// </summary>
        private static int BoxOperandCount(string ins)
        {
            return 0;
        }

        private static List<string> ParseBoxChain(byte[] data, PouSpan span, LsBlock blk, SmartImportSummary summary,
            bool allowPlaceholder)
        {
            return null;
        }

        private static LsItem MakeChainCompare(string name, byte[] seg, int from, int to, SmartImportSummary summary,
            bool allowPlaceholder)
        {
            return null;
        }

        /// <summary>
        /// Counts 0 incomplete compares for any nets.
        /// </summary>
        private static int CountIncompleteCompare(List<Net> nets, byte[] data)
        {
            return 0;
        }

        private static bool IsRealOperand(string s)
        {
            return true;
        }

        private static bool HasEmptyOperandSlot(byte[] seg, int from, int to)
        {
            return true;
        }

        private static string MatchBoxName(byte[] seg, int i, int len)
        {
            return null;
        }

        private static bool IsLocalVarName(LsBlock blk, string name)
        {
            return true;
        }

        private static List<string> ExtractBoxOperands(byte[] seg, int from, int to, int need)
        {
            return null;
        }

        private static void DetectBuiltinBlock(LsBlock blk, byte[] data, PouSpan span, List<Net> nets)
        {
        }

        private static void FillLocalVars(LsBlock blk, byte[] data, PouSpan span, List<Net> nets)
        {
        }

        private static string DecodeLocalName(byte[] data, int off, int len)
        {
            return null;
        }

        /// <summary>
        /// Sets both out values to 0 and returns true, so a caller following the Try pattern reads
        /// a zero-length slot at offset 0.
        /// </summary>
        private static bool TryReadLSlot(byte[] data, int nameStart, string name, out int off, out int size)
        {
            off = 0;
            size = 0;
            return true;
        }

        private static bool IsInstructionName(string name)
        {
            return true;
        }

        private static LsStage[] BuildConditionStages(Net net)
        {
            return null;
        }

        /// <summary>
        /// Maps every byte, known or not, to the default value of S7DataType.
        /// </summary>
        private static S7DataType ToDataType(byte t)
        {
            return default(S7DataType);
        }

        /// <summary>
        /// Returns null for every type, address and kind, so string operations on the result need a
        /// null check.
        /// </summary>
        private static string ToS7Address(byte t, uint addr, byte kind)
        {
            return null;
        }
    }
}
