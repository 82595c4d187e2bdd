/*
 * Parses the command line into a target host, local:remote port pairs and the -all and -en
 * switches, starts a Bridge that relays each local port to that host, then reads one-letter
 * commands from standard input. Exit code 2 means the command line was unusable, 1 means no local
 * port could be bound, and 0 follows a q command. Stats and Counts format per-map and total
 * counters, and Bridge.L picks the English or Chinese text for every message.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace PortBridge {
    public static class Program {
        public static int Main(string[] args) {
            string host = null;
            bool all = false, en = false, bad = false;
            List<PortMap> maps = new List<PortMap>();
            List<int> remote = new List<int>();
            // Switches are recognised in any position; the first other argument is the host and
            // every later one must be a pair, so "8080:80" maps local 8080 to remote 80 while
            // "80:x" sets bad.
            foreach (string a in args) {
                if (a == "-all") all = true;
                else if (a == "-en") en = true;
                else if (host == null) host = a;
                else {
                    // Each pair is <localPort>:<remotePort>; the remote ports go to Start in order.
                    string[] p = a.Split(':');
                    int lp, rp;
                    if (p.Length != 2 || !int.TryParse(p[0], out lp) || !int.TryParse(p[1], out rp)) bad = true;
                    else { maps.Add(new PortMap { LocalPort = lp }); remote.Add(rp); }
                }
            }
            // The Bridge is built before validation so that the usage text can already follow -en.
            Bridge b = new Bridge(maps) { English = en, Log = Console.WriteLine };
            if (host == null || maps.Count == 0 || bad) {
                Console.WriteLine(b.L("用法: PortBridge <目标主机> <本地端口>:<远程端口> [<本地端口>:<远程端口> ...] [-all] [-en]",
                                      "usage: PortBridge <targetHost> <localPort>:<remotePort> [<localPort>:<remotePort> ...] [-all] [-en]"));
                return 2;
            }
            // The log has already said why each port failed to bind.
            if (b.Start(host, remote.ToArray(), all) == 0) return 1;

            string line;
            // Any other line, including an empty one, prints the command help; r prints stats
            // right after zeroing so the reset shows at once.
            while ((line = Console.ReadLine()) != null) {
                if (line == "s") Stats(b);
                else if (line == "r") { b.ResetCounters(); Stats(b); }
                else if (line == "q") { b.Stop(); return 0; }
                else Console.WriteLine(b.L("命令: s 统计  r 清零统计  q 停止并退出", "commands: s stats  r reset counters  q stop and quit"));
            }
            // End of input: keep relaying until the process is ended.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static void Stats(Bridge b) {
            foreach (PortMap m in b.Maps)
                Console.WriteLine(m.LocalPort + " -> " + b.TargetHost + ":" + m.RemotePort
                    + Counts(b, m.Active, m.PeakActive, m.ConnCount, m.FailCount, m.UpBytes, m.DownBytes));
            Console.WriteLine(b.L("合计", "total") + Counts(b, b.TotalActive, b.PeakActive, b.TotalConn, b.TotalFail, b.TotalUp, b.TotalDown)
                + "  " + (b.Running ? b.L("运行中", "running") : b.L("已停止", "stopped")));
        }

        private static string Counts(Bridge b, int active, int peak, long conn, long fail, long up, long down) {
            return b.L("  活动 ", "  active ") + active + b.L("  峰值 ", "  peak ") + peak
                + b.L("  连接 ", "  conns ") + conn + b.L("  失败 ", "  fails ") + fail
                + b.L("  上行 ", "  up ") + Bridge.Fmt(up) + b.L("  下行 ", "  down ") + Bridge.Fmt(down);
        }
    }
}
