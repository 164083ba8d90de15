using System;
using System.Threading;

namespace zenrelin.S7Simulator
{
    /// <summary>
    /// Counters are updated with Interlocked so that concurrent request handlers can share one
    /// instance. Interlocked.Read keeps 64-bit reads from tearing on 32-bit processes.
    /// </summary>
    public sealed class S7ServerStats
    {
        private long _requests;
        private long _reads;
        private long _writes;
        private long _errors;
        private long _bytesIn;
        private long _bytesOut;
        private long _setups;
        private long _szl;

        public long TotalRequests { get { return Interlocked.Read(ref _requests); } }
        public long ReadRequests { get { return Interlocked.Read(ref _reads); } }
        public long WriteRequests { get { return Interlocked.Read(ref _writes); } }
        public long FailedRequests { get { return Interlocked.Read(ref _errors); } }
        public long BytesIn { get { return Interlocked.Read(ref _bytesIn); } }
        public long BytesOut { get { return Interlocked.Read(ref _bytesOut); } }
        public long SetupCount { get { return Interlocked.Read(ref _setups); } }
        public long SzlCount { get { return Interlocked.Read(ref _szl); } }

        internal void AddRequest() { Interlocked.Increment(ref _requests); }
        internal void AddRead() { Interlocked.Increment(ref _reads); }
        internal void AddWrite() { Interlocked.Increment(ref _writes); }
        internal void AddError() { Interlocked.Increment(ref _errors); }
        internal void AddSetup() { Interlocked.Increment(ref _setups); }
        internal void AddSzl() { Interlocked.Increment(ref _szl); }
        internal void AddBytes(int inbound, int outbound)
        {
            // The two totals are added separately, so a reader can briefly see the inbound bytes
            // counted without the outbound bytes.
            Interlocked.Add(ref _bytesIn, inbound);
            Interlocked.Add(ref _bytesOut, outbound);
        }

        /// <summary>
        /// Each counter is zeroed on its own. An increment that races with Reset may survive while
        /// its neighbours are cleared, so the totals are not reset as one snapshot.
        /// </summary>
        public void Reset()
        {
            Interlocked.Exchange(ref _requests, 0);
            Interlocked.Exchange(ref _reads, 0);
            Interlocked.Exchange(ref _writes, 0);
            Interlocked.Exchange(ref _errors, 0);
            Interlocked.Exchange(ref _bytesIn, 0);
            Interlocked.Exchange(ref _bytesOut, 0);
            Interlocked.Exchange(ref _setups, 0);
            Interlocked.Exchange(ref _szl, 0);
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
        public long RequestCount { get { return Interlocked.Read(ref _requestCount); } }

        /// <summary>
        /// Only the request count is atomic. LastActiveAt is a plain DateTime assignment, and with
        /// concurrent calls the last writer wins.
        /// </summary>
        internal void Touch()
        {
            LastActiveAt = DateTime.Now;
            Interlocked.Increment(ref _requestCount);
        }

        /// <summary>
        /// Assumes ConnectedAt is local time, like DateTime.Now. Example: 26h 15m gives "1天2小时",
        /// 75m gives "1小时15分", and 90s gives "1分30秒".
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

    public sealed class S7PacketRecord
    {
        public long Index { get; set; }
        public DateTime Time { get; set; }
        public string Direction { get; set; }
        public string Remote { get; set; }
        public string Function { get; set; }
        public string Address { get; set; }
        public int Length { get; set; }
        public string Detail { get; set; }
        public string Hex { get; set; }
        public bool IsError { get; set; }
    }
}
