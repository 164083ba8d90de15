/*
 * Runs a TCP listener whose background thread accepts clients and gives each one an
 * S7ClientSession on its own background thread, all sharing one PlcMemory. The client list and the
 * client info dictionary change together under one lock, and every session thread, however it
 * ends, calls OnSessionClosed to remove its entries, count the close and raise ClientsChanged.
 * Internal members used during a session add traffic to the shared statistics and turn request and
 * response PDUs into packet records for PacketRecorded subscribers. Start must come before the
 * accept loop runs, and Stop clears the running flag before stopping the listener so the loop
 * exits.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace zenrelin.S7Simulator
{
    /// <summary>
    /// 西门子PLC通信服务器，监听 TCP（默认 102），支持多客户端并发。
    /// </summary>
    public class S7DeviceServer : IDisposable
    {
        readonly PlcMemory _memory;
        readonly object _clientsLock = new object();
        /// <summary>
        /// The list and dictionary always change together under _clientsLock; the list keeps
        /// connection order for GetClients.
        /// </summary>
        readonly List<TcpClient> _clients = new List<TcpClient>();
        readonly Dictionary<TcpClient, S7ClientInfo> _infos = new Dictionary<TcpClient, S7ClientInfo>();
        /// <summary>
        /// Shared by the accept thread and all session threads.
        /// </summary>
        readonly S7ServerStats _stats = new S7ServerStats();

        TcpListener _listener;
        Thread _acceptThread;
        /// <summary>
        /// Volatile because the accept thread polls it while Start and Stop change it from other
        /// threads.
        /// </summary>
        volatile bool _running;
        bool _disposed;

        /// <summary>
        /// Incremented with Interlocked by concurrent session threads; ResetStats sets it back so
        /// the next record gets index 1.
        /// </summary>
        long _packetIndex;
        /// <summary>
        /// Ids start at 1 and are never reset, so they stay unique across Stop, Start and
        /// ResetStats.
        /// </summary>
        int _clientIdSeed;
        DateTime _startedAt;
        SimCpuType _cpuType;

        public S7DeviceServer() : this(new PlcMemory())
        {
        }

        public S7DeviceServer(PlcMemory memory)
        {
            // A null memory is replaced by a new default PlcMemory.
            _memory = memory ?? new PlcMemory();
        }

        /// <summary>日志事件</summary>
        public event Action<string> Log;
        /// <summary>报文记录事件，供界面显示与解析</summary>
        public event Action<S7PacketRecord> PacketRecorded;
        /// <summary>客户端连接或断开事件</summary>
        public event Action ClientsChanged;

        /// <summary>启用详细调试输出</summary>
        public bool Verbose { get; set; }

        /// <summary>并发客户端上限，0 表示不受限</summary>
        public int MaxClients { get; set; }

        /// <summary>空闲超时（分钟），0 = 关闭</summary>
        public int IdleTimeoutMinutes { get; set; }

        /// <summary>模拟的 CPU 类型</summary>
        public SimCpuType CpuType { get { return _cpuType; } set { _cpuType = value; } }

        /// <summary>共享内存区域</summary>
        public PlcMemory Memory { get { return _memory; } }
        /// <summary>监听的 TCP 端口，0 表示未启动</summary>
        public int Port { get; private set; }

        /// <summary>服务是否正在运行</summary>
        public bool IsRunning { get { return _running; } }
        /// <summary>当前连接的客户端数</summary>
        public int ClientCount { get { lock (_clientsLock) return _clients.Count; } }
        /// <summary>运行统计</summary>
        public S7ServerStats Stats { get { return _stats; } }
        /// <summary>启动时间</summary>
        public DateTime StartedAt { get { return _startedAt; } }

        /// <summary>返回当前已连接客户端的快照</summary>
        public S7ClientInfo[] GetClients()
        {
            lock (_clientsLock)
            {
                var arr = new S7ClientInfo[_clients.Count];
                for (int i = 0; i < _clients.Count; i++)
                {
                    S7ClientInfo info;
                    _infos.TryGetValue(_clients[i], out info);
                    arr[i] = info;
                }
                return arr;
            }
        }

        /// <summary>强制断开所有客户端</summary>
        public void DisconnectAll()
        {
            List<TcpClient> snapshot;
            // The list is copied inside the lock and sockets are closed outside it; each session
            // thread then removes its own client through OnSessionClosed, which needs that lock.
            lock (_clientsLock) { snapshot = new List<TcpClient>(_clients); }
            foreach (var c in snapshot)
            {
                try { c.Client.Shutdown(SocketShutdown.Both); } catch { }
                try { c.Close(); } catch { }
            }
        }

        /// <summary>断开编号为 id 的客户端：关闭其套接字，唤醒阻塞在读取上的会话线程，由它注销。找不到时返回 false。</summary>
        public bool WakeDispose(int id)
        {
            TcpClient client = null;
            S7ClientInfo info = null;
            lock (_clientsLock)
            {
                // Matches by id with a linear scan; the socket is closed after the lock is
                // released.
                foreach (var pair in _infos) if (pair.Value.Id == id) { client = pair.Key; info = pair.Value; }
            }
            if (client == null) return false;
            // The state tells the session that the closed socket is no error, and is its end reason.
            info.State = "已由本机断开";
            try { client.Client.Shutdown(SocketShutdown.Both); } catch { }
            try { client.Close(); } catch { }
            return true;
        }

        /// <summary>清零运行统计（保持监听状态不变）</summary>
        public void ResetStats()
        {
            _stats.Reset();
            // The packet counter restarts with the statistics, so the next record is numbered 1
            // again.
            _packetIndex = 0;
        }

        /// <summary>
        /// 在指定端口启动服务器
        /// </summary>
        public void Start(int port)
        {
            // A second Start while running is ignored and keeps the port already bound.
            if (_running) return;
            _listener = new TcpListener(IPAddress.Any, port);
            // ReuseAddress is set before Start binds the socket, because the option affects the
            // bind.
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // If binding fails this throws before _running is set, leaving the server stopped.
            _listener.Start();
            // Set before the accept thread starts, so its loop condition holds on its first check.
            _running = true;
            _startedAt = DateTime.Now;
            // With port 0 the system picks a free port; Port is the one actually bound.
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _acceptThread = new Thread(AcceptLoop);
            _acceptThread.Name = "S7Accept";
            _acceptThread.IsBackground = true;
            _acceptThread.Start();
            WriteLog("开始监听 TCP " + Port + "。");
        }

        /// <summary>停止服务器并断开所有客户端</summary>
        public void Stop()
        {
            if (!_running) return;
            // Cleared before the listener stops, so the accept loop treats the failed Accept as
            // shutdown and any client accepted in the race is closed.
            _running = false;
            try { _listener.Stop(); } catch { }

            List<TcpClient> snapshot;
            lock (_clientsLock) { snapshot = new List<TcpClient>(_clients); }
            foreach (var c in snapshot)
            {
                try { c.Client.Shutdown(SocketShutdown.Both); } catch { }
                try { c.Close(); } catch { }
            }
            // Entries are cleared here directly; each session thread's later OnSessionClosed finds
            // nothing to remove but still counts the close and logs it.
            lock (_clientsLock) { _infos.Clear(); _clients.Clear(); }
            WriteLog("已停止。");
            RaiseClientsChanged();
        }

        /// <summary>
        /// 释放
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            // Set first so a repeated Dispose returns at once.
            _disposed = true;
            Stop();
            lock (_clientsLock) { _infos.Clear(); _clients.Clear(); }
        }

        void AcceptLoop()
        {
            while (_running)
            {
                TcpClient client;
                // Stopping the listener makes the blocking Accept throw, which ends the loop.
                try { client = _listener.AcceptTcpClient(); }
                catch { break; }
                if (!_running) { try { client.Close(); } catch { } break; }

                // 关闭 Nagle 算法，降低应答延迟
                try { client.NoDelay = true; } catch { }

                string remote = SafeRemote(client);
                S7ClientInfo info = null;
                bool refused = false, newPeak = false;
                lock (_clientsLock)
                {
                    // Zero or negative MaxClients means no limit; a refused socket never gets an
                    // id or an info entry.
                    if (MaxClients > 0 && _clients.Count >= MaxClients)
                    {
                        refused = true;
                    }
                    else
                    {
                        _clients.Add(client);
                        info = new S7ClientInfo(Interlocked.Increment(ref _clientIdSeed), remote);
                        _infos[client] = info;
                        // The peak is compared inside the lock, so two accepts cannot both record
                        // the same count; the log comes after the lock.
                        if (_clients.Count > _stats.PeakClients) { _stats.PeakClients = _clients.Count; newPeak = true; }
                    }
                }
                if (refused)
                {
                    WriteLog("已拒绝新连接 " + remote + "（并发连接已达上限 " + MaxClients + "）。");
                    try { client.Close(); } catch { }
                    continue;
                }
                _stats.IncTotalConnections();
                WriteLog("客户端 " + remote + " 接入。");
                if (newPeak) WriteLog("并发连接数达到新峰值 " + _stats.PeakClients + "。");
                // Handlers run on the accept thread, after the lock is released.
                RaiseClientsChanged();

                var session = new S7ClientSession(this, client, info);
                var worker = new Thread(delegate ()
                {
                    string reason;
                    // A normal return from Run is reported as the peer closing the connection, as the
                    // idle timeout when the session ended waiting for a request, or as the state
                    // WakeDispose set.
                    try { session.Run(); reason = session.IdleTimedOut ? "KeepAlive 空闲超时" : info.State ?? "对端关闭连接"; }
                    catch (ThreadAbortException) { throw; }
                    catch (Exception ex)
                    {
                        // An IOException wrapping a SocketException with TimedOut counts as a
                        // communication timeout; any other exception counts as a session error,
                        // and both add a protocol error.
                        var socketError = ex.InnerException as SocketException;
                        bool timeout = ex is System.IO.IOException && socketError != null && socketError.SocketErrorCode == SocketError.TimedOut;
                        _stats.IncProtocolError();
                        WriteLog("客户端 " + remote + (timeout ? " 通信超时：" + ex.Message : " 会话异常：" + ex) + "。");
                        reason = timeout ? "通信超时" : "会话异常";
                    }
                    // Reached on every path except a thread abort, which is rethrown and skips
                    // both the error count and this cleanup.
                    OnSessionClosed(client, remote, reason);
                });
                worker.Name = "S7Client_" + remote;
                worker.IsBackground = true;
                worker.Start();
            }
        }

        static string SafeRemote(TcpClient client)
        {
            try
            {
                var ep = client.Client.RemoteEndPoint as IPEndPoint;
                // Falls back to the endpoint's own text when it is not an IPEndPoint, and to
                // "unknown" if reading it throws.
                return ep != null ? ep.Address.ToString() + ":" + ep.Port : client.Client.RemoteEndPoint.ToString();
            }
            catch { return "unknown"; }
        }

        internal void OnSessionClosed(TcpClient client, string remote, string reason)
        {
            // Removing a client already cleared by Stop does nothing, but the close is still
            // counted.
            lock (_clientsLock) { _clients.Remove(client); _infos.Remove(client); }
            _stats.IncClosedConnections();
            try { client.Close(); } catch { }
            // This comparison must match the idle reason text set in the accept loop's worker, or
            // idle sessions get the generic disconnect message.
            if (reason == "KeepAlive 空闲超时") WriteLog("客户端 " + remote + " 已超时（" + IdleTimeoutMinutes + " 分钟无通信）。");
            else WriteLog("客户端 " + remote + " 已断开（" + reason + "）。");
            RaiseClientsChanged();
        }

        internal void WriteLog(string message)
        {
            // The handler is copied to a local so an unsubscribe between the null check and the
            // call cannot make it null; handlers run synchronously on the logging thread.
            var handler = Log;
            if (handler != null) handler(message);
        }

        internal void WriteVerbose(string message)
        {
            if (!Verbose) return;
            WriteLog("[调试] " + message);
        }

        void RaiseClientsChanged()
        {
            var handler = ClientsChanged;
            if (handler != null) handler();
        }

        void RaisePacket(S7PacketRecord rec)
        {
            var handler = PacketRecorded;
            if (handler != null) handler(rec);
        }

        /// <summary>
        /// The first record after construction or ResetStats gets index 1.
        /// </summary>
        long NextPacketIndex() { return Interlocked.Increment(ref _packetIndex); }

        /// <summary>有人订阅报文记录时会话记录每个报文，否则只统计</summary>
        internal bool PacketLogOn { get { return PacketRecorded != null; } }

        /// <summary>仅统计字节数，不生成报文记录</summary>
        internal void RecordBytes(int inbound, int outbound)
        {
            _stats.AddTraffic(inbound, outbound);
        }

        /// <summary>记录一条请求报文并生成解析记录</summary>
        internal void RecordRequest(string remote, byte[] s7)
        {
            if (s7 == null) return;
            // BytesIn adds the PDU length plus 7, while RecordResponse adds only the response
            // length.
            Interlocked.Add(ref _stats.BytesIn, s7.Length + 7);

            // 0xFF marks a PDU too short (10 bytes or fewer) to carry a type and a function.
            S7PduType pduType = (S7PduType)0xFF;
            byte fn = 0;
            string svcDetail = null;
            if (s7.Length > 10)
            {
                // Byte 1 holds the PDU type; only Job and UserData PDUs get a function code from
                // byte 10 and a service description.
                pduType = (S7PduType)s7[1];
                if (pduType == S7PduType.Job || pduType == S7PduType.UserData)
                {
                    fn = s7[10];
                    svcDetail = S7PduParser.DescribeService(fn, pduType);
                }
            }

            var rec = new S7PacketRecord
            {
                Index = NextPacketIndex(),
                Time = DateTime.Now,
                ClientAddress = remote,
                RawBytes = s7,
                PduType = pduType,
                FunctionCode = fn,
                Service = svcDetail,
            };
            // Parsed and built even with no subscribers; RaisePacket then does nothing.
            rec.DecodedS7Pdu = S7PduParser.ParseDetail(s7);
            rec.Direction = "请求";
            // Hex bytes are separated by spaces, so bytes 0x32 and 0x01 give "32 01".
            rec.S7Hex = BitConverter.ToString(s7).Replace("-", " ");
            RaisePacket(rec);
        }

        internal void CountOnly(byte[] s7)
        {
            // An AckData PDU of at least 10 bytes, or a UserData answer (read SZL) whose parameters
            // carry no error code, counts as an ack. Null, short or other PDUs count as errors.
            if (IsAck(s7)) _stats.IncAck();
            else _stats.IncError();
        }

        static bool IsAck(byte[] s7)
        {
            // A 22-byte UserData reply with bytes 20 and 21 both zero is an ack; a 21-byte
            // UserData reply, or one with byte 21 nonzero, counts as an error.
            return s7 != null && s7.Length >= 10 && ((S7PduType)s7[1] == S7PduType.AckData
                || (S7PduType)s7[1] == S7PduType.UserData && s7.Length >= 22 && s7[20] == 0 && s7[21] == 0);
        }

        /// <summary>记录已发送的响应生成记录并统计</summary>
        internal void RecordResponse(string remote, byte[] response)
        {
            if (response == null) return;
            // Counts the response bytes before classifying, so error responses still add to
            // outbound traffic.
            Interlocked.Add(ref _stats.BytesOut, response.Length);

            // The same rule labels the record: anything that is not an ack is recorded as an
            // error response.
            bool ack = IsAck(response);
            if (ack) _stats.IncAck(); else _stats.IncError();

            var rec = new S7PacketRecord
            {
                Index = NextPacketIndex(),
                Time = DateTime.Now,
                ClientAddress = remote,
                RawBytes = response,
                PduType = (S7PduType)response[1],
                Direction = ack ? "响应" : "错误响应",
                IsError = !ack,
            };
            // Same spaced hex form as request records.
            rec.S7Hex = BitConverter.ToString(response).Replace("-", " ");
            RaisePacket(rec);
        }
    }
}
