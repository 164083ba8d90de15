/*
 * Reads a file, passes its bytes through Decompress and decodes the result as UTF-16 little-endian
 * text, so both views share the same source for every later parse. Import finds a program region
 * in that text, collects call names from the bytes before it, parses networks up to the region's
 * end, then hands everything to BuildProject.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace zenrelin.S7Simulator
{
    internal static partial class SmartImporter
    {
        /// <summary>
        /// Has no Multiline option, so ^ and $ anchor the whole input and it must be run on one
        /// record at a time; Address=(.*) is greedy and stops at the last "Comment=" on the line.
        /// </summary>
        static readonly Regex SymbolRecordRx = new Regex(
            "^(\\S{1,24})\\s+(\\w+),(\\w+),(\\w+),(\\w+),\\s*(?:(V#|C#|T#|S5T#|P#|B#|W#|DW#|D#|L#|\"))?\\s*Address=(.*)Comment=(.*)$",
            RegexOptions.Compiled);

        static readonly byte[] CallMark = { 0x01, 0x01, 0, 0, 0, 0, 0x02, 0x03, 0x01, 0xe9, 0x03 };

        /// <summary>
        /// The list holds thirty entries, and some differ only by a ",INT" suffix.
        /// </summary>
        static readonly string[] CompareBoxNames =
        {
            "CMP=I", "CMPD=I", "CMPI=", "CMPR=", "CMPRD=", "CMPUI=", "CMPUD=", "CMPU=",
            "CMP>I", "CMP<I", "CMP==I", "CMP<>I", "CMP>=I", "CMP<=I", "CMP>D", "CMP<D",
            "CMP==D", "CMP<>D", "CMP>=D", "CMP<=D", "CMP>R", "CMP<R", "CMP==R", "CMP<>R",
            "CMP>=R", "CMP<=R", "CMP>I,INT", "CMP<I,INT", "CMP=I,INT", "CMP<>I,INT",
        };

        // ======================================================================
        //                            公共入口
        // ======================================================================
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static PlcProject Import(string path, out SmartImportSummary summary)
        {
            // The out summary is created here so it is always assigned, then filled by
            // BuildProject.
            summary = new SmartImportSummary();
            byte[] raw = File.ReadAllBytes(path);
            byte[] data = Decompress(raw);

            string text = Encoding.Unicode.GetString(data);

            var symbols = ParseSymbols(text, data);

            int symTableOffset = FirstSymbolTableOffset(text, data);
            // If no symbol table is found, start 40 characters before the OB1 header, clamped to
            // 0; for example, a header at index 25 gives start 0.
            int programStart = symTableOffset >= 0 ? symTableOffset : (text.Contains("ORGANIZATION_BLOCK OB1") ? Math.Max(0, text.IndexOf("ORGANIZATION_BLOCK OB1", StringComparison.Ordinal) - 40) : 0);
            // The search begins one past the start, so a header exactly at the start is skipped;
            // with none found, the end is the text length.
            int programEnd = text.IndexOf("FUNCTION_BLOCK ", programStart + 1, StringComparison.Ordinal);
            if (programEnd < 0)
                programEnd = text.Length;

            var gbkCalls = CollectGbkCallNames(data, 0, programStart);

            var nets = ParseNetworks(text, data, symbols, programEnd, gbkCalls);

            return BuildProject(text, data, nets, symbols, summary, programEnd);
        }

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
            public int OutOperandAt;
            public string OutOperand;
        }

        private sealed class Net
        {
            public readonly List<Elem> Items = new List<Elem>();
            public int Start;
            public byte LastBoxSeq;
        }

        private sealed class PouSpan
        {
            public string Name;
            public int Start;
            public int End;
        }

        private sealed class Pou
        {
            public string Name;
            public readonly List<Net> Nets = new List<Net>();
        }
    }
}
