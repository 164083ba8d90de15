/*
 * Keeps the byte arrays of a simulated PLC's memory areas, chosen by S7 area code, with data
 * blocks held in a dictionary by block number. Every member that touches the arrays takes one
 * lock, maps the area code to its array, checks or grows the length, and then copies bits least
 * significant first. Reads never grow an array but may create a missing data block, while writes
 * run the capacity check first, which can double an array up to 65536 bytes. The byte, single-bit
 * and typed helpers all pass through the bit-level Read and Write.
 */
using System;
using System.Collections.Generic;

namespace zenrelin.S7Simulator
{
    /// <summary>
    /// S7模拟PLC的内部存储区：
    ///  - I区（IB 0..n）：默认 1024 字节
    ///  - Q区（QB 0..n）：默认 1024 字节
    ///  - M区（MB 0..n）：默认 8192 字节
    ///  - DB块（DB1..n）：按需自动创建，大小默认8192 字节
    ///  - 定时器T 区 / 计数器C 区：只读
    /// 写入超出大小时可自动增大，最大 65536 字节。
    /// </summary>
    public class PlcMemory
    {
        /// <summary>输入I 区</summary>
        public const byte AreaI = 0x81;
        /// <summary>输出Q 区</summary>
        public const byte AreaQ = 0x82;
        /// <summary>M区</summary>
        public const byte AreaM = 0x83;
        /// <summary>DB块</summary>
        public const byte AreaDB = 0x84;
        /// <summary>背景数据块DI，本仿真器与DB块共用存储</summary>
        public const byte AreaDI = 0x85;
        /// <summary>计数器C 区，只读</summary>
        public const byte AreaC = 0x1C;
        /// <summary>定时器T 区，只读</summary>
        public const byte AreaT = 0x1D;

        /// <summary>输入/输出区的最大字节数</summary>
        public const int MaxIoSize = 65536;
        /// <summary>M 区的最大字节数</summary>
        public const int MaxFlagSize = 65536;
        /// <summary>DB块的最大字节数</summary>
        public const int MaxDbSize = 65536;

        /// <summary>
        /// One lock guards the I, Q, M, T and C arrays and the DB dictionary, because growing
        /// replaces an array reference that a concurrent read would otherwise still be using.
        /// </summary>
        readonly object _sync = new object();
        /// <summary>
        /// These are not readonly because GrowBuffer swaps in a larger array through a ref
        /// parameter.
        /// </summary>
        byte[] _input, _output, _flag;
        /// <summary>
        /// Timer and counter arrays never change size, and EnsureCapacity has no case for their
        /// area codes, so every Write to T or C returns false while reads still work.
        /// </summary>
        readonly byte[] _timer;
        readonly byte[] _counter;
        /// <summary>
        /// Keyed by block number and shared by the DB and DI area codes, so DI 5 and DB 5 address
        /// the same bytes.
        /// </summary>
        readonly Dictionary<int, byte[]> _dbMap = new Dictionary<int, byte[]>();

        /// <summary>新建DB块的字节数</summary>
        public int DbSize { get; private set; }

        /// <summary>输入/输出区的初始字节数</summary>
        public int IoSize { get; private set; }

        /// <summary>M 区的初始字节数</summary>
        public int FlagSize { get; private set; }

        /// <summary>访问不存在的DB块时自动创建</summary>
        public bool AutoCreateDb { get; set; }

        /// <summary>对超出内存大小的写入自动增大存储区</summary>
        public bool AutoGrow { get; set; }

        public PlcMemory()
        {
            IoSize = 1024; FlagSize = 8192; DbSize = 8192;
            _input = new byte[IoSize];
            _output = new byte[IoSize];
            _flag = new byte[FlagSize];
            _timer = new byte[256 * 2];
            _counter = new byte[1024 * 2];
            AutoCreateDb = true; AutoGrow = true;
        }

        /// <summary>
        /// Runs the default constructor first, which sets the timer and counter arrays and both
        /// flags, then replaces I, Q and M; a zero or negative size falls back to the default, so
        /// (0, 4096, -1) gives 1024, 4096 and 8192 bytes.
        /// </summary>
        public PlcMemory(int ioSize, int flagSize, int dbSize) : this()
        {
            IoSize = ioSize > 0 ? ioSize : 1024;
            FlagSize = flagSize > 0 ? flagSize : 8192;
            DbSize = dbSize > 0 ? dbSize : 8192;
            _input = new byte[IoSize];
            _output = new byte[IoSize];
            _flag = new byte[FlagSize];
        }

        /// <summary>
        /// 返回区域对应的存储数组，不存在时返回 null
        /// </summary>
        byte[] ResolveArea(byte area, int dbNumber)
        {
            switch (area)
            {
                case AreaI: return _input;
                case AreaQ: return _output;
                case AreaM: return _flag;
                case AreaT: return _timer;
                case AreaC: return _counter;
                case AreaDB:
                case AreaDI:
                    byte[] block;
                    // A missing block is created at DbSize only when AutoCreateDb is on, so Read,
                    // Snapshot and Clear of an unknown DB number also create it.
                    if (_dbMap.TryGetValue(dbNumber, out block)) return block;
                    if (!AutoCreateDb) return null;
                    block = new byte[DbSize];
                    _dbMap[dbNumber] = block;
                    return block;
                default:
                    return null;
            }
        }

        /// <summary>
        /// 返回DB块的副本，供监控页面查看；不存在时返回 null
        /// </summary>
        public byte[] GetDb(int dbNumber)
        {
            lock (_sync)
            {
                byte[] block;
                // Unlike ResolveArea, this only looks the block up and never creates one.
                if (!_dbMap.TryGetValue(dbNumber, out block)) return null;
                var copy = new byte[block.Length];
                Buffer.BlockCopy(block, 0, copy, 0, block.Length);
                return copy;
            }
        }

        /// <summary>获取已创建的DB块编号按升序返回</summary>
        public List<int> GetDbNumbers()
        {
            lock (_sync)
            {
                // The keys are copied inside the lock, so blocks created afterwards do not change
                // the returned list.
                var list = new List<int>(_dbMap.Keys);
                list.Sort();
                return list;
            }
        }

        /// <summary>
        /// 读取指定位范围，地址合法时返回 true。
        /// </summary>
        public bool Read(byte area, int dbNumber, int bitAddress, int bitCount, byte[] dest)
        {
            // A zero or negative count returns true without resolving the area or touching dest.
            if (bitCount <= 0) return true;
            lock (_sync)
            {
                byte[] block = ResolveArea(area, dbNumber);
                if (block == null) return false;
                // Counts the bytes the range touches from its first byte: bitAddress 13 (byte 1,
                // bit 5) with 6 bits gives (5 + 6 + 7) / 8 = 2 bytes, bytes 1 and 2.
                int needBytes = (bitAddress % 8 + bitCount + 7) / 8;
                // Reads check the range but never grow: in a 1024-byte area, bitAddress 8191 with
                // 2 bits needs (7 + 2 + 7) / 8 = 2 bytes ending at byte 1025, so it fails and dest
                // is zeroed.
                if (bitAddress < 0 || bitAddress / 8 + needBytes > block.Length)
                {
                    // 越界时不抛异常：清零目标缓冲区并返回 false
                    if (dest != null) Array.Clear(dest, 0, dest.Length);
                    return false;
                }
                // The bits land in dest from its bit 0, so the first bit read is bit 0 of dest[0]
                // whatever the source bit offset.
                CopyBits(block, bitAddress, dest, 0, bitCount);
                return true;
            }
        }

        /// <summary>
        /// 写入指定位范围，成功写入返回 true。
        /// </summary>
        public bool Write(byte area, int dbNumber, int bitAddress, int bitCount, byte[] source)
        {
            if (bitCount <= 0) return true;
            lock (_sync)
            {
                // Capacity must come before ResolveArea, because growing replaces the array;
                // resolving first would write into the discarded old array.
                if (!EnsureCapacity(area, dbNumber, bitAddress, bitCount)) return false;
                byte[] block = ResolveArea(area, dbNumber);
                if (block == null) return false;
                CopyBits(source, 0, block, bitAddress, bitCount);
                return true;
            }
        }

        /// <summary>
        /// 必要时增大存储区以覆盖给定位范围
        /// </summary>
        bool EnsureCapacity(byte area, int dbNumber, int bitAddress, int bitCount)
        {
            // A sum that overflows int gives a negative byte count, which is refused here along
            // with a negative bit address.
            int needBytes = (bitAddress % 8 + bitCount + 7) / 8;
            if (needBytes < 0 || bitAddress < 0) return false;
            int end = bitAddress / 8 + needBytes;
            switch (area)
            {
                case AreaI:
                    // With AutoGrow off the call only reports whether the range fits the current
                    // length.
                    if (!AutoGrow) return end <= _input.Length;
                    return GrowBuffer(ref _input, end, MaxIoSize);
                case AreaQ:
                    if (!AutoGrow) return end <= _output.Length;
                    return GrowBuffer(ref _output, end, MaxIoSize);
                case AreaM:
                    if (!AutoGrow) return end <= _flag.Length;
                    return GrowBuffer(ref _flag, end, MaxFlagSize);
                case AreaDB:
                case AreaDI:
                    // For DB and DI, ResolveArea may create the block first; GrowBuffer only
                    // replaces the local, so the grown block is stored back under its number.
                    byte[] block = ResolveArea(area, dbNumber);
                    if (block == null) return false;
                    if (!AutoGrow) return end <= block.Length;
                    if (!GrowBuffer(ref block, end, MaxDbSize)) return false;
                    _dbMap[dbNumber] = block;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Doubles the size until it covers need or reaches maxSize: 1024 bytes needing 3000 grows
        /// 2048 then 4096; needing 70000 stops at 65536 and returns false, leaving buf unchanged.
        /// </summary>
        bool GrowBuffer(ref byte[] buf, long need, int maxSize)
        {
            long newSize = buf.LongLength;
            while (newSize < need && newSize < maxSize)
            {
                long doubled = newSize * 2;
                newSize = doubled > maxSize ? maxSize : doubled;
            }
            if (newSize < need) return false;
            var bigger = new byte[(int)newSize];
            // Old contents keep their offsets at the front of the new array and the added tail
            // starts as zeros.
            Buffer.BlockCopy(buf, 0, bigger, 0, buf.Length);
            buf = bigger;
            return true;
        }

        /// <summary>
        /// 读取单个位，越界时返回 false
        /// </summary>
        public bool ReadBit(byte area, int dbNumber, int bitAddress, out bool value)
        {
            value = false;
            byte[] temp = new byte[1];
            bool ok = Read(area, dbNumber, bitAddress, 1, temp);
            // Read puts the single bit at bit 0 of temp, whatever the bit position within the
            // source byte.
            if (ok) value = (temp[0] & 0x01) != 0;
            return ok;
        }

        /// <summary>
        /// 写入单个位，必要时自动增大存储区
        /// </summary>
        public bool WriteBit(byte area, int dbNumber, int bitAddress, bool value)
        {
            byte[] one = { (byte)(value ? 1 : 0) };
            return Write(area, dbNumber, bitAddress, 1, one);
        }

        /// <summary>读取单个位，越界时为 false</summary>
        public bool ReadBit(byte area, int dbNumber, int bitAddress)
        {
            bool value;
            // The success flag is dropped, so an out-of-range or unresolvable address reads as
            // false.
            ReadBit(area, dbNumber, bitAddress, out value);
            return value;
        }

        /// <summary>读取连续字节，越界时返回全零</summary>
        public byte[] ReadBytes(byte area, int dbNumber, int byteOffset, int count)
        {
            byte[] data = new byte[count];
            // Byte offset and count are scaled to bits; on failure Read zeroes data, so the caller
            // gets count zero bytes.
            Read(area, dbNumber, byteOffset * 8, count * 8, data);
            return data;
        }

        /// <summary>写入连续字节，必要时自动增大存储区</summary>
        public bool WriteBytes(byte area, int dbNumber, int byteOffset, byte[] data)
        {
            // The whole data array is written, so its length sets the byte count.
            return Write(area, dbNumber, byteOffset * 8, data.Length * 8, data);
        }

        /// <summary>按观测变量的类型、长度与编码读取当前值文本</summary>
        public string Read(S7Address addr, WatchItem item, bool s7StringHeader)
        {
            return S7ValueCodec.Read(this, addr, item.DataType, item.StringLength, s7StringHeader, item.GetEncoding());
        }

        /// <summary>按规则的类型写入仿真值，返回写入的文本</summary>
        public string Write(S7Address addr, S7DataType type, SimRule rule, double value, bool s7StringHeader)
        {
            // The number is formatted into text first, and that same text is both written and
            // returned.
            string text = S7ValueCodec.FormatNumber(type, value);
            S7ValueCodec.Write(this, addr, type, rule.StringLength, s7StringHeader, text, rule.GetEncoding());
            return text;
        }

        /// <summary>整数类型（含 BOOL）的仿真值取整</summary>
        public static bool IsIntegerType(S7DataType type)
        {
            // Every type other than Real, LReal and String counts as an integer here, Bool
            // included.
            return type != S7DataType.Real && type != S7DataType.LReal && type != S7DataType.String;
        }

        /// <summary>编码的显示名，例如 UTF-8、GB2312</summary>
        public static string EncodingLabel(string name)
        {
            // The encoding's web name is upper-cased for display.
            return S7ValueCodec.ParseStringEncoding(name).WebName.ToUpperInvariant();
        }

        /// <summary>
        /// 获取单个区域的快照副本，用于监视显示
        /// </summary>
        public byte[] Snapshot(byte area, int dbNumber)
        {
            lock (_sync)
            {
                // For DB and DI this can create the block through ResolveArea, unlike GetDb.
                byte[] block = ResolveArea(area, dbNumber);
                if (block == null) return null;
                var copy = new byte[block.Length];
                Buffer.BlockCopy(block, 0, copy, 0, block.Length);
                return copy;
            }
        }

        public void Clear(byte area, int dbNumber)
        {
            lock (_sync)
            {
                byte[] block = ResolveArea(area, dbNumber);
                // Zeroes in place and keeps the length, so an area that grew stays at its grown
                // size.
                if (block != null) Array.Clear(block, 0, block.Length);
            }
        }

        /// <summary>
        /// 按位从源区域复制到目标区域，低位在前，与S7位序一致
        /// </summary>
        static void CopyBits(byte[] source, int sourceBitOffset, byte[] target, int targetBitOffset, int bitCount)
        {
            // Each bit is read and then set or cleared on its own, so bits of the target byte
            // outside the range keep their values; target bit offset 13 changes only mask 0x20 of
            // byte 1.
            for (int i = 0; i < bitCount; i++)
            {
                int sSrcBit = sourceBitOffset + i;
                int srcByteIndex = sSrcBit / 8;
                int srcBitIndex = sSrcBit % 8;

                int sDstBit = targetBitOffset + i;
                int dstByteIndex = sDstBit / 8;
                int dstBitIndex = sDstBit % 8;

                bool bitOn = (source[srcByteIndex] & (1 << srcBitIndex)) != 0;
                if (bitOn)
                    target[dstByteIndex] = (byte)(target[dstByteIndex] | (1 << dstBitIndex));
                else
                    target[dstByteIndex] = (byte)(target[dstByteIndex] & ~(1 << dstBitIndex));
            }
        }
    }
}
