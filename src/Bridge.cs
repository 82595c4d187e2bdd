/*
 * Forwards TCP connections from local listening ports to ports on a target host and keeps traffic
 * and connection counters. A Bridge owns a list of PortMap entries. Start binds one listener per
 * map and runs an accept thread for each, and every accepted socket gets its own thread in
 * HandleConn. HandleConn resolves the host, connects with a timeout and runs two Relay tasks that
 * copy bytes in each direction. Counters on both classes are shared across these threads and
 * updated with Interlocked. Stop clears the flags and stops the listeners, which ends the accept
 * loops.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace PortBridge {
    // One local listening port mapped to a remote port, plus live stats.
    public class PortMap {
        public int LocalPort;     // where this tool listens (127.0.0.1:LocalPort)
        public int RemotePort;    // where the target port is
        /// <summary>
        /// Raised when HandleConn begins and lowered in its finally block, so it counts connections
        /// whose handler is still running.
        /// </summary>
        public int Active;        // current open connections using this listener
        /// <summary>
        /// High-water mark of Active, raised in HandleConn and reset to the current Active by
        /// ResetCounters.
        /// </summary>
        public int PeakActive;
        public long ConnCount;    // connections opened via this listener
        public long FailCount;    // failed connections via this listener
        public long UpBytes;      // client -> target
        public long DownBytes;    // target -> client
        internal TcpListener Listener;
        internal bool Running;
    }

    public class Bridge {
        public string TargetHost;
        public bool ListenAll;            // false = 127.0.0.1 only (recommended), true = 0.0.0.0
        public bool English;
        /// <summary>
        /// Returns the second argument when English is set and the first otherwise, so every log
        /// message carries both languages.
        /// </summary>
        internal string L(string zh, string en) { return English ? en : zh; }

        /// <summary>
        /// How long HandleConn waits for the outbound connect before counting the connection as
        /// failed.
        /// </summary>
        public int ConnectTimeoutMs = 5000;

        /// <summary>
        /// Sums over all maps, added to by Relay alongside each map's own counters.
        /// </summary>
        public long TotalUp, TotalDown;   // bytes
        public long TotalConn, TotalFail; // totals since start
        public int PeakActive;

        /// <summary>
        /// Defaults to a no-op delegate so the many Log calls never need a null check.
        /// </summary>
        public Action<string> Log = delegate { };

        private readonly List<PortMap> maps = new List<PortMap>();
        /// <summary>
        /// Set by Start only when at least one listener bound, and cleared by Stop.
        /// </summary>
        private volatile bool running;

        public Bridge(IEnumerable<PortMap> mapping) {
            foreach (PortMap m in mapping) maps.Add(m);
        }

        public IList<PortMap> Maps { get { return maps; } }
        public bool Running { get { return running; } }

        /// <summary>
        /// Summed without a lock, so the value is a snapshot that other threads may already have
        /// changed.
        /// </summary>
        public int TotalActive {
            get {
                int s = 0;
                foreach (PortMap m in maps) s += m.Active;
                return s;
            }
        }

        // Zero the cumulative counters only (Active connections are unaffected).
        public void ResetCounters() {
            Interlocked.Exchange(ref TotalUp, 0);
            Interlocked.Exchange(ref TotalDown, 0);
            Interlocked.Exchange(ref TotalConn, 0);
            Interlocked.Exchange(ref TotalFail, 0);
            foreach (PortMap m in maps) {
                Interlocked.Exchange(ref m.UpBytes, 0);
                Interlocked.Exchange(ref m.DownBytes, 0);
                Interlocked.Exchange(ref m.ConnCount, 0);
                Interlocked.Exchange(ref m.FailCount, 0);
                // Peaks restart from the connections still open rather than from zero, so a later
                // peak is never below the live count.
                m.PeakActive = m.Active;
            }
            PeakActive = TotalActive;
        }

        // Apply a set of remote ports (must correspond positionally to Maps) and start listening.
        public int Start(string targetHost, int[] remotePorts, bool listenAll) {
            TargetHost = targetHost;
            ListenAll = listenAll;
            int started = 0;
            // Ports are matched by index, and a map beyond the end of remotePorts keeps its
            // previous RemotePort; with 3 maps and 2 ports, the third keeps its old value.
            for (int i = 0; i < maps.Count; i++) {
                PortMap m = maps[i];
                if (i < remotePorts.Length) m.RemotePort = remotePorts[i];
                try {
                    TcpListener l = new TcpListener(listenAll ? IPAddress.Any : IPAddress.Loopback, m.LocalPort);
                    l.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    l.Start(64);
                    m.Listener = l;
                    m.Running = true;
                    // Each loop pass declares its own m, so each accept thread captures its own
                    // map.
                    new Thread(delegate() { AcceptLoop(m); }) { IsBackground = true }.Start();
                    Log(L("监听 127.0.0.1:" + m.LocalPort + "  →  "   + TargetHost + ":" + m.RemotePort,
                          "Listen 127.0.0.1:" + m.LocalPort + "  ->  " + TargetHost + ":" + m.RemotePort));
                    started++;
                } catch (Exception ex) {
                    // A bind failure only skips this map; the rest still start and the returned
                    // count excludes it.
                    Log(L("× 本地端口 " + m.LocalPort + " 启动失败：", "× Local port " + m.LocalPort + " bind failed: ") + ex.Message);
                }
            }
            // With zero listeners bound, running stays false and Start returns 0.
            if (started > 0) running = true;
            return started;
        }

        public void Stop() {
            running = false;
            foreach (PortMap m in maps) {
                // Stopping the listener makes a blocked AcceptSocket throw, which is how
                // AcceptLoop exits.
                try { if (m.Listener != null) m.Listener.Stop(); } catch { }
                m.Listener = null;
                m.Running = false;
            }
        }

        private void AcceptLoop(PortMap m) {
            while (m.Running && m.Listener != null) {
                Socket client;
                try { client = m.Listener.AcceptSocket(); }
                catch { return; }
                // One thread per accepted connection, so the thread count grows with the number of
                // live connections.
                new Thread(delegate() { HandleConn(m, client); }) { IsBackground = true }.Start();
            }
        }

        private void HandleConn(PortMap m, Socket client) {
            // The value returned by the increment is what gets compared with the peak, not a later
            // read of Active.
            int a = Interlocked.Increment(ref m.Active);
            if (a > m.PeakActive) m.PeakActive = a;
            Interlocked.Increment(ref m.ConnCount);
            Interlocked.Increment(ref TotalConn);
            int totalNow = TotalActive;
            if (totalNow > PeakActive) PeakActive = totalNow;

            string tag = "[" + m.LocalPort + "]";
            Socket remote = null;
            DateTime opened = DateTime.Now;
            try {
                IPAddress addr = Resolve(TargetHost);
                // The early return still runs the finally block, which closes the client and
                // lowers Active.
                if (addr == null) { Interlocked.Increment(ref m.FailCount); Interlocked.Increment(ref TotalFail); Log(tag + L(" 域名解析失败: ", " DNS resolve failed: ") + TargetHost); return; }

                remote = new Socket(addr.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                // Cap the connect time so an unreachable target fails fast instead of hanging.
                IAsyncResult ar = remote.BeginConnect(addr, m.RemotePort, null, null);
                // WaitOne returns false when the timeout passes before the connect completes.
                bool ok = ar.AsyncWaitHandle.WaitOne(ConnectTimeoutMs);
                if (!ok) {
                    Interlocked.Increment(ref m.FailCount); Interlocked.Increment(ref TotalFail);
                    Log(tag + L(" 连接 " + addr + ":" + m.RemotePort + " 超时", " connect " + addr + ":" + m.RemotePort + " timeout"));
                    try { remote.Close(); } catch { }
                    return;
                }
                // EndConnect throws if the connect completed with an error such as a refusal; the
                // catch below counts that as a failure.
                remote.EndConnect(ar);
                Log(tag + " " + client.RemoteEndPoint + " -> " + addr + ":" + m.RemotePort + L(" 已建立", " established"));

                // Slot 0 holds client-to-target bytes and slot 1 holds target-to-client bytes for
                // this connection, shared with both Relay tasks.
                long[] st = new long[2];
                Task up   = Relay(client, remote, m, true,  st);
                Task down = Relay(remote, client, m, false, st);
                // Wait for the first direction to finish, then give the other a grace window
                // while bytes keep flowing; if it still makes no progress, force-close so a
                // half-closed peer can't strand the handler thread forever.
                Task all = Task.WhenAll(up, down);
                Task.WhenAny(up, down).Wait();
                long lastTotal = Interlocked.Read(ref st[0]) + Interlocked.Read(ref st[1]);
                int idle = 0;
                // Each 2 s poll with no new bytes adds 2000 to idle. After eight such polls (16000
                // ms, about 16 s of silence) both sockets are closed, the tasks get 2 s more, and
                // the loop ends.
                while (!all.Wait(2000)) {
                    long nowTotal = Interlocked.Read(ref st[0]) + Interlocked.Read(ref st[1]);
                    if (nowTotal == lastTotal) idle += 2000; else { idle = 0; lastTotal = nowTotal; }
                    if (idle >= 15000) { try { client.Close(); } catch { } try { remote.Close(); } catch { } all.Wait(2000); break; }
                }
                long upBytes = Interlocked.Read(ref st[0]), downBytes = Interlocked.Read(ref st[1]);
                // total traffic for this connection divided by its duration
                TimeSpan dur = DateTime.Now - opened;
                // Flooring at one second avoids dividing by zero; 500 bytes moved in 0.2 s is
                // logged as 1s and 500 B/s.
                if (dur.TotalSeconds < 1) dur = TimeSpan.FromSeconds(1);
                Log(tag + L(" 断开  上行 ", " closed  up ") + Fmt(upBytes) + L(" / 下行 ", " / down ") + Fmt(downBytes)
                    + L("  用时 ", "  ") + (int)dur.TotalSeconds + L("s  均速 ", "s  avg ") + Fmt((long)((upBytes + downBytes) / dur.TotalSeconds)) + "/s");
            } catch (Exception ex) {
                Interlocked.Increment(ref m.FailCount); Interlocked.Increment(ref TotalFail);
                Log(tag + L(" 错误: ", " error: ") + ex.Message);
            } finally {
                try { client.Close(); } catch { }
                try { if (remote != null) remote.Close(); } catch { }
                Interlocked.Decrement(ref m.Active);
            }
        }

        /// <summary>
        /// Uses binary steps, so 1536 gives "1.5 KB"; values under 1024 are printed as whole bytes.
        /// </summary>
        public static string Fmt(long b) {
            double d = b;
            if (b < 1024) return b + " B";
            if (b < 1024 * 1024) return (d / 1024).ToString("0.0") + " KB";
            if (b < 1024L * 1024 * 1024) return (d / (1024.0 * 1024)).ToString("0.0") + " MB";
            return (d / (1024.0 * 1024 * 1024)).ToString("0.00") + " GB";
        }

        /// <summary>
        /// A literal address is used as is. A name goes through DNS, where the first IPv4 result
        /// wins over earlier IPv6 ones. Null comes back on a lookup error or an empty result.
        /// </summary>
        private static IPAddress Resolve(string h) {
            IPAddress ip;
            if (IPAddress.TryParse(h, out ip)) return ip;
            try {
                IPAddress[] all = Dns.GetHostAddresses(h);
                // Prefer IPv4 when the name resolves to several addresses.
                // To pin IPv6, use an IPv6 literal.
                foreach (IPAddress a in all) if (a.AddressFamily == AddressFamily.InterNetwork) return a;
                if (all.Length > 0) return all[0];
            } catch { }
            return null;
        }

        /// <summary>
        /// Copies until a receive returns 0 because the sender closed its side, or until an error.
        /// Shutting down only the send side of the other socket passes that end-of-stream on while
        /// the opposite direction keeps running.
        /// </summary>
        private async Task Relay(Socket from, Socket to, PortMap m, bool up, long[] st) {
            // Each direction has its own 16 KB buffer, so the two Relay tasks never share one.
            byte[] buf = new byte[16 * 1024];
            int idx = up ? 0 : 1;
            try {
                while (true) {
                    int n = await from.ReceiveAsync(new ArraySegment<byte>(buf), SocketFlags.None);
                    if (n <= 0) break;
                    await to.SendAsync(new ArraySegment<byte>(buf, 0, n), SocketFlags.None);
                    // Bytes are counted only after the send completes, so a send that throws is
                    // not counted.
                    Interlocked.Add(ref st[idx], n);
                    if (up) { Interlocked.Add(ref m.UpBytes, n); Interlocked.Add(ref TotalUp, n); }
                    else    { Interlocked.Add(ref m.DownBytes, n); Interlocked.Add(ref TotalDown, n); }
                }
            } catch { }
            finally {
                try { to.Shutdown(SocketShutdown.Send); } catch { }
            }
        }
    }
}
