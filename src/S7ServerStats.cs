/*
 * Holds the simulator server's shared counters, per-client connection details and captured packet
 * records. S7ServerStats counters are updated and read through Interlocked, so server threads can
 * count without a lock. PeakClients is a plain property that relies on the server's own locking.
 * S7ClientInfo keeps local-time fields alongside a UTC timestamp for the idle warning, and
 * S7PacketRecord is a plain holder for one logged frame.
 */
using System;
using System.Threading;

namespace zenrelin.S7Simulator
{
    public sealed class S7ServerStats
    {
        /// <summary>
        /// These private counters are exposed through read-only properties that use
        /// Interlocked.Read, which keeps 64-bit reads whole even in 32-bit processes.
        /// </summary>
        private long _requests;
        private long _reads;
        private long _writes;
        private long _errors;
        private long _setups;
        private long _szl;
        private long _acks;
        private long _connections;
        private long _closed;
        private long _protocolErrors;
        /// <summary>Fields, so the server can add to them with Interlocked.Add(ref ...).</summary>
        public long BytesIn;
        public long BytesOut;

        public long TotalRequests { get { return Interlocked.Read(ref _requests); } }
        public long ReadRequests { get { return Interlocked.Read(ref _reads); } }
        public long WriteRequests { get { return Interlocked.Read(ref _writes); } }
        public long FailedRequests { get { return Interlocked.Read(ref _errors); } }
        public long SetupCount { get { return Interlocked.Read(ref _setups); } }
        public long SzlCount { get { return Interlocked.Read(ref _szl); } }
        public long AckCount { get { return Interlocked.Read(ref _acks); } }
        public long TotalConnections { get { return Interlocked.Read(ref _connections); } }
        public long ClosedConnections { get { return Interlocked.Read(ref _closed); } }
        public long ProtocolErrors { get { return Interlocked.Read(ref _protocolErrors); } }
        /// <summary>Set by the server under its client lock.</summary>
        public int PeakClients { get; set; }

        internal void AddRequest() { Interlocked.Increment(ref _requests); }
        internal void AddRead() { Interlocked.Increment(ref _reads); }
        internal void AddWrite() { Interlocked.Increment(ref _writes); }
        internal void IncError() { Interlocked.Increment(ref _errors); }
        internal void AddSetup() { Interlocked.Increment(ref _setups); }
        internal void AddSzl() { Interlocked.Increment(ref _szl); }
        internal void IncAck() { Interlocked.Increment(ref _acks); }
        internal void IncTotalConnections() { Interlocked.Increment(ref _connections); }
        internal void IncClosedConnections() { Interlocked.Increment(ref _closed); }
        internal void IncProtocolError() { Interlocked.Increment(ref _protocolErrors); }
        /// <summary>
        /// Each total is updated atomically, but the pair is not, so a reader may see the inbound
        /// count updated before the outbound one.
        /// </summary>
        internal void AddTraffic(int inbound, int outbound)
        {
            Interlocked.Add(ref BytesIn, inbound);
            Interlocked.Add(ref BytesOut, outbound);
        }

        /// <summary>
        /// Zeroes each counter with its own Interlocked.Exchange, but the sequence as a whole is
        /// not atomic. A counter incremented during Reset may survive it, and a concurrent reader
        /// may see some totals zeroed and others not.
        /// </summary>
        public void Reset()
        {
            Interlocked.Exchange(ref _requests, 0);
            Interlocked.Exchange(ref _reads, 0);
            Interlocked.Exchange(ref _writes, 0);
            Interlocked.Exchange(ref _errors, 0);
            Interlocked.Exchange(ref BytesIn, 0);
            Interlocked.Exchange(ref BytesOut, 0);
            Interlocked.Exchange(ref _setups, 0);
            Interlocked.Exchange(ref _szl, 0);
            Interlocked.Exchange(ref _acks, 0);
            Interlocked.Exchange(ref _connections, 0);
            Interlocked.Exchange(ref _closed, 0);
            Interlocked.Exchange(ref _protocolErrors, 0);
            PeakClients = 0;
        }
    }

    public sealed class S7ClientInfo
    {
        private long _requestCount;

        public int Id { get; set; }
        public string Remote { get; set; }
        public DateTime ConnectedAt { get; set; }
        public DateTime LastActiveAt { get; set; }
        public string Tsap { get; set; }
        public int PduLength { get; set; }
        public string State { get; set; }
        /// <summary>
        /// This count rises only through Touch and is never reset.
        /// </summary>
        public long RequestCount { get { return Interlocked.Read(ref _requestCount); } }
        /// <summary>Last read or write, set by the session: "读"/"写", area ("DB1", "M"...), address, byte count.</summary>
        public string LastOpKind { get; set; }
        public string LastOpArea { get; set; }
        public string LastOpAddress { get; set; }
        public int LastOpLength { get; set; }
        /// <summary>本客户端读写 DB 与 M 区的累计字节数，由会话累加。</summary>
        public int DbLen { get; set; }
        public int MbLen { get; set; }
        /// <summary>最后一次收到该客户端报文的时间（UTC），每个 TPKT 帧更新。</summary>
        public DateTime LastSeenUtc { get; set; }
        /// <summary>超过 10 秒未收到报文：列表中以黄色标出。</summary>
        public bool IsWarn { get { return DateTime.UtcNow - LastSeenUtc > TimeSpan.FromSeconds(10); } }

        public S7ClientInfo(int id, string remote)
        {
            Id = id;
            Remote = remote;
            // ConnectedAt and LastActiveAt use local time while LastSeenUtc uses UTC, so the two
            // kinds must not be compared directly.
            ConnectedAt = LastActiveAt = DateTime.Now;
            LastSeenUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Updates LastActiveAt and the request count but not LastSeenUtc, which must be set
        /// separately for IsWarn to clear.
        /// </summary>
        internal void Touch()
        {
            LastActiveAt = DateTime.Now;
            Interlocked.Increment(ref _requestCount);
        }

        /// <summary>
        /// Shows the largest whole unit and the next one down: 90 seconds gives "1分30秒", 2 hours 5
        /// minutes gives "2小时5分", and 26 hours gives "1天2小时". Seconds are dropped once an hour has
        /// passed.
        /// </summary>
        public string DurationText
        {
            get
            {
                var span = DateTime.Now - ConnectedAt;
                if (span.TotalDays >= 1) return ((int)span.TotalDays) + "天" + span.Hours + "小时";
                if (span.TotalHours >= 1) return ((int)span.TotalHours) + "小时" + span.Minutes + "分";
                return ((int)span.TotalMinutes) + "分" + span.Seconds + "秒";
            }
        }
    }

    /// <summary>
    /// Holds one captured frame: its raw bytes plus decoded fields that are set from outside, since
    /// the class does no decoding itself.
    /// </summary>
    public sealed class S7PacketRecord
    {
        public long Index { get; set; }
        public DateTime Time { get; set; }
        public string Direction { get; set; }
        public string ClientAddress { get; set; }
        public byte[] RawBytes { get; set; }
        public S7PduType PduType { get; set; }
        public byte FunctionCode { get; set; }
        /// <summary>Service name from S7PduParser.DescribeService.</summary>
        public string Service { get; set; }
        public string Address { get; set; }
        public int Length { get; set; }
        public string DecodedS7Pdu { get; set; }
        public string S7Hex { get; set; }
        public bool IsError { get; set; }
    }
}
