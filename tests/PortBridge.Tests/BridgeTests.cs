/*
 * Exercises Bridge and Program over loopback TCP: tests bind ephemeral ports, start a Bridge
 * toward in-process echo targets or unreachable ones, drive clients through it and check relayed
 * bytes, per-map and total counters, log lines and exit codes. Counters and log lines are awaited
 * by polling rather than read at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PortBridge.Tests {
    public class BridgeTests {
        /// <summary>
        /// Asks the OS for an ephemeral loopback port and releases it at once, so the port is only
        /// likely, not certain, to be free when the caller binds it.
        /// </summary>
        internal static int FreePort() {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        /// <summary>
        /// Polls the condition every 20 ms and fails the test with "timed out" once 10 seconds pass
        /// without it holding.
        /// </summary>
        static void Until(Func<bool> c) {
            Stopwatch w = Stopwatch.StartNew();
            while (!c()) {
                Assert.True(w.ElapsedMilliseconds < 10000, "timed out");
                Thread.Sleep(20);
            }
        }

        // A loopback target: echoes each chunk, and after end of stream sends "bye" and closes.
        static int Echo() {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            // Background threads keep the accept loop and each echo session from holding the test
            // process open.
            new Thread(() => {
                while (true) {
                    Socket s = l.AcceptSocket();
                    new Thread(() => {
                        byte[] buf = new byte[4096];
                        int n;
                        // Receive returns 0 once the bridge passes on the client's send shutdown,
                        // which ends the echo and sends "bye"; a SocketException skips the "bye".
                        try {
                            while ((n = s.Receive(buf)) > 0) s.Send(buf, n, SocketFlags.None);
                            s.Send(Encoding.ASCII.GetBytes("bye"));
                        } catch (SocketException) { }
                        s.Close();
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)l.LocalEndpoint).Port;
        }

        /// <summary>
        /// Log is the queue's Enqueue so lines written from any thread are collected, and English
        /// lets assertions match English text.
        /// </summary>
        static Bridge Make(ConcurrentQueue<string> log, params int[] local) {
            Bridge b = new Bridge(local.Select(p => new PortMap { LocalPort = p })) { English = true };
            b.Log = log.Enqueue;
            return b;
        }

        static TcpClient Open(int port) {
            TcpClient c = new TcpClient { ReceiveTimeout = 10000 };
            c.Connect(IPAddress.Loopback, port);
            return c;
        }

        static string ReadAll(Stream s) {
            return new StreamReader(s).ReadToEnd();
        }

        // Sends text, shuts down the send side, and returns all the target sent until it closed.
        static string Talk(int port, string text) {
            using (TcpClient c = Open(port)) {
                Stream s = c.GetStream();
                s.Write(Encoding.ASCII.GetBytes(text));
                // Shutting down only the send side lets the target see end of stream while its
                // reply, including the trailing "bye", is still read until the bridge closes.
                c.Client.Shutdown(SocketShutdown.Send);
                return ReadAll(s);
            }
        }

        static string Ask(TcpClient c, string text) {
            c.GetStream().Write(Encoding.ASCII.GetBytes(text));
            byte[] buf = new byte[text.Length];
            int got = 0;
            // Reads until exactly text.Length bytes arrive or the stream ends; n starts at 1 only
            // to enter the loop, and each read's count is added to got.
            for (int n = 1; got < buf.Length && n > 0; got += n) n = c.GetStream().Read(buf, got, buf.Length - got);
            return Encoding.ASCII.GetString(buf);
        }

        [Fact]
        public void RelaysBothWaysOnEachMapAndCounts() {
            ConcurrentQueue<string> log = new ConcurrentQueue<string>();
            Bridge b = Make(log, FreePort(), FreePort());
            Assert.Equal(2, b.Start("127.0.0.1", new[] { Echo(), Echo() }, false));
            Assert.Equal("hellobye", Talk(b.Maps[0].LocalPort, "hello"));
            Assert.Equal("abbye", Talk(b.Maps[1].LocalPort, "ab"));
            // Counters are checked only after both connections are closed and logged, so the byte
            // counts are final.
            Until(() => b.TotalActive == 0 && log.Count(s => s.Contains(" closed  up ")) == 2);
            // Up counts client-to-target bytes and down the reverse: "hello" is 5 up and
            // "hello"+"bye" is 8 down; the second map gives 2 and 5, so totals are 7 and 13.
            Assert.Equal(new long[] { 1, 0, 5, 8 }, new[] { b.Maps[0].ConnCount, b.Maps[0].FailCount, b.Maps[0].UpBytes, b.Maps[0].DownBytes });
            Assert.Equal(new long[] { 1, 0, 2, 5 }, new[] { b.Maps[1].ConnCount, b.Maps[1].FailCount, b.Maps[1].UpBytes, b.Maps[1].DownBytes });
            Assert.Equal(new long[] { 2, 0, 7, 13 }, new[] { b.TotalConn, b.TotalFail, b.TotalUp, b.TotalDown });
            b.Stop();
        }

        [Fact]
        public async Task FailedConnectionsAreCountedLoggedAndClosed() {
            // Each failing case uses a fresh bridge with a 300 ms connect timeout; the client
            // reads an empty stream because the bridge closes it after the failed connect.
            void Fails(string host, int remote, string line) {
                ConcurrentQueue<string> log = new ConcurrentQueue<string>();
                Bridge b = Make(log, FreePort());
                b.ConnectTimeoutMs = 300;
                b.Start(host, new[] { remote }, false);
                using (TcpClient c = Open(b.Maps[0].LocalPort)) Assert.Equal("", ReadAll(c.GetStream()));
                Until(() => b.TotalActive == 0);
                Assert.Equal(1, b.Maps[0].FailCount);
                Assert.Equal(1, b.TotalFail);
                Assert.Contains(log, s => s.Contains(line));
                b.Stop();
            }
            // Nothing listens on a just-released port, so the connect is refused; the .invalid
            // domain is reserved and never resolves.
            Fails("127.0.0.1", FreePort(), " error: ");
            Fails("nowhere.invalid", 80, " DNS resolve failed: nowhere.invalid");

            // A listener that never accepts: once its queue is full, further connects hang.
            Socket full = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // With backlog 0 and no Accept, the loop below opens connections until one does not
            // complete within 300 ms; from then on the bridge's connect hangs until its own
            // timeout.
            full.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            full.Listen(0);
            int port = ((IPEndPoint)full.LocalEndPoint).Port;
            List<Socket> held = new List<Socket>();
            while (true) {
                Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                held.Add(s);
                Task t = s.ConnectAsync(IPAddress.Loopback, port);
                if (await Task.WhenAny(t, Task.Delay(300)) != t) break;
            }
            Fails("127.0.0.1", port, " connect 127.0.0.1:" + port + " timeout");
            foreach (Socket s in held) s.Close();
            full.Close();
        }

        [Fact]
        public void BindFailureSkipsOnlyThatPort() {
            TcpListener taken = new TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            int held = ((IPEndPoint)taken.LocalEndpoint).Port;
            ConcurrentQueue<string> log = new ConcurrentQueue<string>();
            // English is left unset here, so the bind failure is logged in Chinese.
            Bridge b = new Bridge(new[] { new PortMap { LocalPort = held }, new PortMap { LocalPort = FreePort() } }) { Log = log.Enqueue };
            // The taken port fails to bind but the other still does, so Start returns 1 and the
            // bridge counts as running; the remote ports are never dialled.
            Assert.Equal(1, b.Start("127.0.0.1", new[] { 1, 2 }, false));
            Assert.True(b.Running);
            Assert.Contains(log, s => s.StartsWith("× 本地端口 " + held + " 启动失败："));
            b.Stop();

            Bridge none = new Bridge(new[] { new PortMap { LocalPort = held } });
            Assert.Equal(0, none.Start("127.0.0.1", new[] { 1 }, false));
            Assert.False(none.Running);
            taken.Stop();
        }

        [Fact]
        public void StopRefusesNewConnectionsButKeepsOpenOnes() {
            Bridge b = Make(new ConcurrentQueue<string>(), FreePort());
            b.Start("127.0.0.1", new[] { Echo() }, false);
            using (TcpClient c = Open(b.Maps[0].LocalPort)) {
                Assert.Equal("one", Ask(c, "one"));
                // Stop closes the listener, so a new connect is refused, while the connection
                // already being relayed keeps working.
                b.Stop();
                Assert.False(b.Running);
                Assert.Throws<SocketException>(() => Open(b.Maps[0].LocalPort));
                Assert.Equal("two", Ask(c, "two"));
            }
        }

        [Fact]
        public void ResetZeroesCountersAndRestartsPeaksFromOpenConnections() {
            Bridge b = Make(new ConcurrentQueue<string>(), FreePort());
            b.Start("127.0.0.1", new[] { Echo() }, false);
            using (TcpClient c = Open(b.Maps[0].LocalPort)) {
                Assert.Equal("x", Ask(c, "x"));
                // A second connection opened and closed while c stays open lifts the peak to 2
                // before active falls back to 1.
                Assert.Equal("ybye", Talk(b.Maps[0].LocalPort, "y"));
                Until(() => b.TotalActive == 1);
                Assert.Equal(2, b.PeakActive);
                // Reset zeroes counts and bytes but sets each peak to the current active count,
                // here 1, rather than to 0.
                b.ResetCounters();
                PortMap m = b.Maps[0];
                Assert.Equal(new long[] { 0, 0, 0, 0, 1, 1 }, new long[] { m.ConnCount, m.FailCount, m.UpBytes, m.DownBytes, m.PeakActive, m.Active });
                Assert.Equal(new long[] { 0, 0, 0, 0, 1 }, new long[] { b.TotalConn, b.TotalFail, b.TotalUp, b.TotalDown, b.PeakActive });
            }
            b.Stop();
        }

        [Fact]
        public void RestartWithFewerRemotePortsKeepsTheRest() {
            Bridge b = Make(new ConcurrentQueue<string>(), FreePort(), FreePort());
            b.Start("127.0.0.1", new[] { 1001, 1002 }, false);
            b.Stop();
            // With one remote port given, Start assigns it to the first map and the second map
            // keeps 1002 from the earlier start; no client connects, so none of these ports is
            // dialled.
            Assert.Equal(2, b.Start("127.0.0.1", new[] { 2001 }, false));
            Assert.Equal(new[] { 2001, 1002 }, b.Maps.Select(m => m.RemotePort));
            b.Stop();
        }

        [Fact]
        public void FmtPicksTheUnit() {
            // Each value crosses a 1024 step: 1536 is 1.5 KB, 3<<19 = 1572864 is 1.5 MB, and 9<<28
            // is 2.25 GB since 9/4 = 2.25.
            Assert.Equal(new[] { "1023 B", "1.5 KB", "1.5 MB", "2.25 GB" },
                new[] { 1023L, 1536L, 3L << 19, 9L << 28 }.Select(Bridge.Fmt));
        }
    }

    public class ProgramTests {
        /// <summary>
        /// Redirects console input and output, runs Main synchronously, and returns its exit code
        /// along with everything it printed.
        /// </summary>
        static int Run(string input, out string output, params string[] args) {
            StringWriter w = new StringWriter();
            Console.SetIn(new StringReader(input));
            Console.SetOut(w);
            int rc = Program.Main(args);
            output = w.ToString();
            return rc;
        }

        [Fact]
        public void TypedCommandsPrintStatsAndQuit() {
            string o;
            // Port 9 is never dialled; s and r each print a total line, x prints the help, and q
            // stops the bridge and returns 0.
            Assert.Equal(0, Run("s\nr\nx\nq\n", out o, "127.0.0.1", BridgeTests.FreePort() + ":9", "-en"));
            Assert.Equal(2, o.Split('\n').Count(l => l.StartsWith("total  active 0  peak 0  conns 0  fails 0  up 0 B  down 0 B  running")));
            Assert.Contains(" -> 127.0.0.1:9  active 0", o);
            Assert.Contains("commands: s stats", o);
        }

        [Fact]
        public void BadCommandLineGivesUsage() {
            string o;
            // Without -en the usage is Chinese; a bad pair, no pair and no host all give exit code
            // 2.
            Assert.Equal(2, Run("", out o, "127.0.0.1", "80:x"));
            Assert.StartsWith("用法: PortBridge", o);
            Assert.Equal(2, Run("", out o, "127.0.0.1"));
            Assert.Equal(2, Run("", out o));
        }
    }
}
