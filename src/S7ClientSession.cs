/*
 * Serves one TCP client. Run reads TPKT frames in a loop and answers COTP connection requests
 * through Connect. For data frames it strips the COTP header and passes the S7 PDU to Handle,
 * which dispatches by PDU type and function code to handlers that each build their answer with
 * Reply. Answers go back through Send inside a fixed three-byte COTP data header. The session uses
 * the server's memory, statistics and packet log, and it writes the client's TSAP, PDU length,
 * last-seen time and last operation into its S7ClientInfo.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace zenrelin.S7Simulator
{
    /// <summary>
    /// 一个客户端连接上的S7 协议：ISO-on-TCP（TPKT/COTP）握手、建立通信（PDU 协商）、
    /// I/Q/M/DB 变量读写与 SZL 读取。在服务器为每个客户端开的线程上运行。
    /// </summary>
    internal sealed class S7ClientSession
    {
        readonly S7DeviceServer _server;
        readonly TcpClient _client;
        readonly S7ClientInfo _info;
        NetworkStream _stream;

        public S7ClientSession(S7DeviceServer server, TcpClient client, S7ClientInfo info)
        {
            _server = server;
            _client = client;
            _info = info;
        }

        /// <summary>等待下一个请求时超过 IdleTimeoutMinutes 而结束</summary>
        public bool IdleTimedOut { get; private set; }

        /// <summary>处理请求直到对端关闭连接或空闲超时；其他错误以异常抛出。</summary>
        public void Run()
        {
            // ReadFrame and Send both use _stream, so it must be set before the loop starts.
            _stream = _client.GetStream();
            // Minutes become milliseconds, so 5 gives 300000. With 0 or less the socket's timeout
            // is left unchanged.
            if (_server.IdleTimeoutMinutes > 0) _client.ReceiveTimeout = _server.IdleTimeoutMinutes * 60000;
            byte[] frame;
            while ((frame = ReadFrame()) != null)
            {
                // Updated for every frame, including connection requests and frames dropped below.
                _info.LastSeenUtc = DateTime.UtcNow;
                // COTP: length indicator, PDU type (E0 connection request, F0 data), ...
                if (frame[1] == 0xE0) { Connect(frame); continue; }
                // Other COTP types are dropped without a reply.
                if (frame[1] != 0xF0) continue;
                // frame[0] is the COTP length indicator, which does not count itself. For the data
                // header 02 F0 80 it is 2, so the S7 PDU starts at offset 3.
                var s7 = new byte[frame.Length - frame[0] - 1];
                Buffer.BlockCopy(frame, frame[0] + 1, s7, 0, s7.Length);
                // Read once, so both sides of one exchange are either logged or counted.
                bool log = _server.PacketLogOn;
                if (log) _server.RecordRequest(_info.Remote, s7);
                // Exceptions from Handle are not caught, so a malformed PDU ends Run.
                byte[] response = Handle(s7);
                Send(new byte[] { 0x02, 0xF0, 0x80 }, response);
                // Unlogged traffic is only counted: s7.Length + 7 adds back the 4-byte TPKT header
                // and the 3-byte COTP header.
                if (log) _server.RecordResponse(_info.Remote, response);
                else { _server.RecordBytes(s7.Length + 7, response.Length); _server.CountOnly(response); }
            }
        }

        /// <summary>读一个 TPKT 帧，返回其中的 COTP 部分；对端关闭时返回 null。</summary>
        byte[] ReadFrame()
        {
            var head = new byte[4];
            try
            {
                // A peer that closes mid-header or before it also ends the session quietly.
                if (!ReadFull(head)) return null;
            }
            // The receive timeout shows as TimedOut on Windows and as WouldBlock on Mono.
            catch (IOException ex) when (ex.InnerException is SocketException se && (se.SocketErrorCode == SocketError.TimedOut || se.SocketErrorCode == SocketError.WouldBlock))
            {
                IdleTimedOut = true;
                return null;
            }
            // Stop or WakeDispose closes the socket under a waiting session: that ends the session, not an error.
            catch (IOException) when (!_server.IsRunning || _info.State != null)
            {
                // Any other IOException propagates out of Run.
                return null;
            }
            // TPKT version must be 3.
            if (head[0] != 0x03) throw new InvalidDataException("不是 TPKT 报文（0x" + head[0].ToString("X2") + "）");
            // The big-endian length counts the 4-byte header, so 00 16 (22) gives an 18-byte COTP
            // buffer.
            var frame = new byte[((head[2] << 8) | head[3]) - 4];
            return ReadFull(frame) ? frame : null;
        }

        /// <summary>
        /// Loops because a stream read can return fewer bytes than asked. A read of 0 means the
        /// peer closed, and the method returns false even after a partial read.
        /// </summary>
        bool ReadFull(byte[] buf)
        {
            for (int n = 0; n < buf.Length; )
            {
                int r = _stream.Read(buf, n, buf.Length - n);
                if (r <= 0) return false;
                n += r;
            }
            return true;
        }

        void Send(byte[] cotp, byte[] s7)
        {
            // A 3-byte COTP part plus a 20-byte PDU gives 27, stored as 00 1B in bytes 2 and 3.
            // Byte 1 stays 0.
            int len = 4 + cotp.Length + (s7 == null ? 0 : s7.Length);
            var buf = new byte[len];
            buf[0] = 0x03; buf[2] = (byte)(len >> 8); buf[3] = (byte)len;
            Buffer.BlockCopy(cotp, 0, buf, 4, cotp.Length);
            if (s7 != null) Buffer.BlockCopy(s7, 0, buf, 4 + cotp.Length, s7.Length);
            _stream.Write(buf, 0, len);
        }

        /// <summary>连接请求（CR）：记下被叫 TSAP，以连接确认（CC）回送同样的参数。</summary>
        void Connect(byte[] cr)
        {
            // Parameters follow the 7-byte CR header as code, length, value; C2 is the called (local) TSAP.
            for (int i = 7; i + 1 < cr.Length; i += 2 + cr[i + 1])
            {
                // i advances by 2 plus the parameter's length, so C1 02 xx xx puts the next code
                // at i+4. If C2 appears twice, the last one wins.
                if (cr[i] != 0xC2) continue;
                var tsap = new byte[cr[i + 1]];
                Buffer.BlockCopy(cr, i + 2, tsap, 0, tsap.Length);
                _info.Tsap = CpuProfile.DescribeTsap(tsap);
            }
            // The clone keeps the request's parameters, so the confirm echoes them back.
            var cc = (byte[])cr.Clone();
            cc[1] = 0xD0;
            cc[2] = cr[4]; cc[3] = cr[5];   // destination reference = the client's source reference
            // The session's own source reference is always 0x0001.
            cc[4] = 0x00; cc[5] = 0x01;
            Send(cc, null);
            // Both counts add the 4-byte TPKT header.
            _server.RecordBytes(cr.Length + 4, cc.Length + 4);
            _server.WriteVerbose("客户端 " + _info.Remote + " 连接请求，TSAP：" + _info.Tsap + "。");
        }

        byte[] Handle(byte[] s7)
        {
            // At least 11 bytes are needed so that s7[10] exists, and 0x32 is the protocol ID.
            if (s7.Length <= 10 || s7[0] != 0x32) throw new InvalidDataException("不是 S7 报文");
            _server.Stats.AddRequest();
            _info.Touch();
            // A job request has a 10-byte header, so s7[10] is the function code. UserData lays
            // out its parameters differently and is handled first.
            if ((S7PduType)s7[1] == S7PduType.UserData) return UserData(s7);
            switch (s7[10])
            {
                case 0xF0: return Setup(s7);
                case 0x04: return ReadVar(s7);
                case 0x05: return WriteVar(s7);
                // Other functions: Ack with error class 0x81, code 0x04 (function not supported).
                default: return Reply(S7PduType.Ack, s7, null, null, 0x8104);
            }
        }

        /// <summary>
        /// Reads a big-endian 16-bit value at i.
        /// </summary>
        static int Word(byte[] b, int i) { return (b[i] << 8) | b[i + 1]; }

        /// <summary>应答：报文头（Ack/AckData 12 字节，UserData 10 字节）+ 参数 + 数据，引用号取自请求。</summary>
        static byte[] Reply(S7PduType type, byte[] request, byte[] par, byte[] data, int error)
        {
            // Only Ack and AckData carry the error class and code, in bytes 10 and 11.
            int hl = type == S7PduType.UserData ? 10 : 12;
            int pl = par == null ? 0 : par.Length, dl = data == null ? 0 : data.Length;
            var r = new byte[hl + pl + dl];
            // The PDU reference in bytes 4 and 5 is copied so the client can match the answer to
            // its request.
            r[0] = 0x32; r[1] = (byte)type; r[4] = request[4]; r[5] = request[5];
            // A 2-byte parameter and 5 bytes of data give 00 02 00 05.
            r[6] = (byte)(pl >> 8); r[7] = (byte)pl; r[8] = (byte)(dl >> 8); r[9] = (byte)dl;
            if (hl == 12) { r[10] = (byte)(error >> 8); r[11] = (byte)error; }
            if (pl > 0) Buffer.BlockCopy(par, 0, r, hl, pl);
            if (dl > 0) Buffer.BlockCopy(data, 0, r, hl + pl, dl);
            return r;
        }

        /// <summary>建立通信：F0 00、AMQ 主叫/被叫、PDU 长度；PDU 取请求值与 CPU 上限中较小者。</summary>
        byte[] Setup(byte[] s7)
        {
            _server.Stats.AddSetup();
            // The request's PDU length sits at offsets 16-17. If the client asks for 480 and the
            // CPU limit is 240, 240 is stored.
            _info.PduLength = Math.Min(Word(s7, 16), CpuProfile.MaxPduLength(_server.CpuType));
            var par = new byte[8];
            // Copies the function, reserved byte and both AMQ words, and replaces only the PDU
            // length.
            Buffer.BlockCopy(s7, 10, par, 0, 6);
            par[6] = (byte)(_info.PduLength >> 8); par[7] = (byte)_info.PduLength;
            _server.WriteVerbose("客户端 " + _info.Remote + " 建立通信，PDU " + _info.PduLength + " 字节。");
            return Reply(S7PduType.AckData, s7, par, null, 0);
        }

        /// <summary>传输尺寸对应的每个元素位数，不支持的为 0。</summary>
        static int ElementBits(byte ts)
        {
            // A result of 0 makes ReadVar and WriteVar answer that item with 0x06.
            switch (ts)
            {
                case 0x01: return 1;
                case 0x02: case 0x03: return 8;
                case 0x04: case 0x05: case 0x1C: case 0x1D: return 16;
                case 0x06: case 0x07: case 0x08: return 32;
                default: return 0;
            }
        }

        /// <summary>访问失败的项：区域或 DB 不存在为 0x0A，否则为地址越界 0x05。</summary>
        byte ItemError(byte area, int db)
        {
            // A null snapshot is taken to mean the area or DB is missing.
            return _server.Memory.Snapshot(area, db) == null ? (byte)0x0A : (byte)0x05;
        }

        void SetLastOp(string kind, byte area, int db, int bit, int bytes)
        {
            _info.LastOpKind = kind;
            _info.LastOpArea = S7PduParser.AreaName(area, db);
            // Turns a bit address into byte.bit, so 83 becomes "10.3".
            _info.LastOpAddress = (bit >> 3) + "." + (bit & 7);
            _info.LastOpLength = bytes;
            // Only DB and M accesses add to these running totals.
            if (area == PlcMemory.AreaDB) _info.DbLen += bytes;
            else if (area == PlcMemory.AreaM) _info.MbLen += bytes;
        }

        /// <summary>读变量：每项 12 字节（12 0A 10、传输尺寸、个数、DB、区域、位地址），逐项应答返回码与数据。</summary>
        byte[] ReadVar(byte[] s7)
        {
            _server.Stats.AddRead();
            int count = s7[11];
            var data = new MemoryStream();
            for (int i = 0; i < count; i++)
            {
                // Within each item, p+3 is the transport size, p+4 the count, p+6 the DB, p+8 the
                // area and p+9 to p+11 the 24-bit bit address.
                int p = 12 + i * 12;
                byte ts = s7[p + 3], area = s7[p + 8];
                int db = Word(s7, p + 6), bit = (s7[p + 9] << 16) | (s7[p + 10] << 8) | s7[p + 11];
                // Transport 0x02 with a count of 4 gives 32 bits and a 4-byte buffer.
                int bits = ElementBits(ts) * Word(s7, p + 4);
                var buf = new byte[(bits + 7) / 8];
                byte rc = bits == 0 ? (byte)0x06 : _server.Memory.Read(area, db, bit, bits, buf) ? (byte)0xFF : ItemError(area, db);
                // Each item after the first starts on an even offset.
                if (data.Length % 2 == 1) data.WriteByte(0);
                data.WriteByte(rc);
                // A failed item answers with 4 bytes: the return code and three zeros.
                if (rc != 0xFF) { data.Write(new byte[3], 0, 3); continue; }
                // BIT answers with transport 0x03, byte/word/dword with 0x04 (both lengths in bits), counter/timer with 0x09 (bytes).
                byte rts = ts == 0x01 ? (byte)0x03 : ts >= 0x1C ? (byte)0x09 : (byte)0x04;
                // A read of 2 words has a 4-byte buffer and reports 32. A single BIT reports 1,
                // and a counter reports 2 bytes.
                int len = rts == 0x03 ? bits : rts == 0x04 ? buf.Length * 8 : buf.Length;
                data.WriteByte(rts); data.WriteByte((byte)(len >> 8)); data.WriteByte((byte)len);
                data.Write(buf, 0, buf.Length);
                SetLastOp("读", area, db, bit, buf.Length);
            }
            // The parameter echoes function 0x04 and the item count.
            return Reply(S7PduType.AckData, s7, new byte[] { 0x04, (byte)count }, data.ToArray(), 0);
        }

        /// <summary>写变量：参数同读变量；数据每项为返回码、传输尺寸、长度与数据（奇数长度补 1 字节），逐项应答返回码。</summary>
        byte[] WriteVar(byte[] s7)
        {
            _server.Stats.AddWrite();
            // d is 10 plus the parameter length, which is where the data section starts.
            int count = s7[11], d = 10 + Word(s7, 6);
            var codes = new byte[count];
            for (int i = 0; i < count; i++)
            {
                int p = 12 + i * 12;
                byte ts = s7[p + 3], area = s7[p + 8];
                int db = Word(s7, p + 6), bit = (s7[p + 9] << 16) | (s7[p + 10] << 8) | s7[p + 11];
                int bits = ElementBits(ts) * Word(s7, p + 4);
                // Data lengths are in bits for transports 0x03 and 0x04, in bytes otherwise.
                int len = Word(s7, d + 2), bytes = s7[d + 1] == 0x03 || s7[d + 1] == 0x04 ? (len + 7) / 8 : len;
                var buf = new byte[bytes];
                Buffer.BlockCopy(s7, d + 4, buf, 0, bytes);
                // Odd lengths skip a pad byte, so 3 data bytes advance d by 8.
                d += 4 + bytes + bytes % 2;
                // 0x06: transport size not supported; 0x07: data does not fit the item.
                codes[i] = bits == 0 ? (byte)0x06 : bytes * 8 < bits ? (byte)0x07
                    : _server.Memory.Write(area, db, bit, bits, buf) ? (byte)0xFF : ItemError(area, db);
                // Only successful writes update the last operation and the DB/M totals.
                if (codes[i] == 0xFF) SetLastOp("写", area, db, bit, bytes);
            }
            return Reply(S7PduType.AckData, s7, new byte[] { 0x05, (byte)count }, codes, 0);
        }

        /// <summary>
        /// UserData：只应答读 SZL（功能组 4，子功能 1）的 0x0011 与 0x001C，其余以错误 0xD401 应答。
        /// </summary>
        byte[] UserData(byte[] s7)
        {
            // Parameters: 00 01 12, length, method, type/group, subfunction, sequence.
            int group = s7[15] & 0x0F, sub = s7[16], d = 10 + Word(s7, 6);
            // The low nibble of s7[15] is the function group. The SZL ID and index are at d+4 and
            // d+6 of the data section.
            byte[] szl = group == 4 && sub == 1 ? BuildSzl(Word(s7, d + 4), Word(s7, d + 6)) : null;
            if (szl != null) _server.Stats.AddSzl();
            int error = szl == null ? 0xD401 : 0;
            // 0x80 | group marks a response, s7[17] echoes the sequence, and the last two bytes
            // carry the error.
            var par = new byte[] { 0x00, 0x01, 0x12, 0x08, 0x12, (byte)(0x80 | group), (byte)sub, s7[17], 0x00, 0x00, (byte)(error >> 8), (byte)error };
            // Used when no list is built: code 0x0A with zero length.
            byte[] data = new byte[] { 0x0A, 0x00, 0x00, 0x00 };
            if (szl != null)
            {
                // FF: success, 09: octet string, then the length and the list.
                data = new byte[4 + szl.Length];
                data[0] = 0xFF; data[1] = 0x09; data[2] = (byte)(szl.Length >> 8); data[3] = (byte)szl.Length;
                Buffer.BlockCopy(szl, 0, data, 4, szl.Length);
            }
            // The error argument is ignored for UserData, whose error is in the parameters.
            return Reply(S7PduType.UserData, s7, par, data, 0);
        }

        /// <summary>
        /// SZL 列表：ID、索引、记录长度、记录数，然后各记录（2 字节索引 + 文本）。
        /// 0x0011 模块标识：记录 28 字节（订货号 20 字节 + 型号/版本 6 字节），索引 1/6/7；
        /// 0x001C 组件标识：记录 34 字节（名称 24 字节 + 保留 8 字节），索引 1/2/3/4/5/7。
        /// 文本是当前CPU 类型的显示名称；工厂标识、版权与序列号（索引 3/4/5）留空。
        /// </summary>
        byte[] BuildSzl(int id, int index)
        {
            int size, text;
            if (id == 0x0011) { size = 28; text = 20; }
            else if (id == 0x001C) { size = 34; text = 24; }
            else return null;
            int[] records = id == 0x0011 ? new[] { 1, 6, 7 } : new[] { 1, 2, 3, 4, 5, 7 };
            // PadRight does not shorten, and only the first text bytes of the name are copied.
            byte[] name = Encoding.ASCII.GetBytes(CpuProfile.DisplayName(_server.CpuType).PadRight(text));
            // For 0x0011 this is 8 + 3 × 28 = 92 bytes.
            var r = new byte[8 + records.Length * size];
            r[0] = (byte)(id >> 8); r[1] = (byte)id; r[2] = (byte)(index >> 8); r[3] = (byte)index;
            // Bytes 4-5 hold the record length and bytes 6-7 the record count, with their high
            // bytes left at 0.
            r[5] = (byte)size; r[7] = (byte)records.Length;
            for (int k = 0; k < records.Length; k++)
            {
                int o = 8 + k * size;
                r[o + 1] = (byte)records[k];
                // For 0x001C, records 3 to 5 keep their text bytes at zero.
                if (id == 0x0011 || records[k] < 3 || records[k] > 5) Buffer.BlockCopy(name, 0, r, o + 2, text);
            }
            return r;
        }
    }
}
