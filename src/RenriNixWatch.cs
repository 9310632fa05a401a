/*
 * Measures home connectivity and explains where it breaks. Probe.Find first picks the targets: the
 * router, the provider's entry hop and an internet host. Probe.Once is then called repeatedly, and
 * each call checks every target in parallel and returns one Tick. Logic reads a list of those
 * Ticks: it sorts each one into where the connection failed, merges runs of failing Ticks into
 * Outage records, and computes loss, latency and hourly statistics. From these it builds a
 * Japanese report, a conclusion and a CSV. Every layer shares the value codes -1 (no reply) and -2
 * (not measured).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace RenriNix
{
    // 1 回の観測。-1 は応答なし、-2 は未測定。
    public struct Tick
    {
        public DateTime At;
        /// <summary>
        /// Short is enough because probe results are capped: Ping1 returns at most 30000, and TCP
        /// and DNS results stop at their timeouts, all below 32767.
        /// </summary>
        public short Router, Isp, Net, Dns;
        /// <summary>
        /// Outages closes the current run at a Gap tick, so two failures on either side of a
        /// recording pause never merge.
        /// </summary>
        public bool Gap;   // 記録が止まっていた区切り
        /// <summary>
        /// Takes int so probe results can be passed directly; each value is cast to short, and Gap
        /// starts false.
        /// </summary>
        public Tick(DateTime at, int r, int i, int n, int d)
        {
            At = at; Router = (short)r; Isp = (short)i; Net = (short)n; Dns = (short)d;
            Gap = false;
        }
    }

    // 途切れ 1 回分
    public class Outage
    {
        public DateTime Start, End;
        /// <summary>
        /// Number of observations merged into this outage; Outages compares it with minRun.
        /// </summary>
        public int Ticks;
        /// <summary>
        /// End already includes one interval past the last failing tick, so a single 5-second tick
        /// counts as 5 seconds, not zero.
        /// </summary>
        public double Seconds { get { return (End - Start).TotalSeconds; } }
        public string Where = "";  // 主にどこで切れていたか
    }

    public class Stat
    {
        public int Sent, Lost;
        public double Avg, P95, Jitter;
        /// <summary>
        /// Returns 0 rather than dividing when nothing was sent, e.g. a column made only of -2
        /// values.
        /// </summary>
        public double LossPct { get { return Sent == 0 ? 0 : Lost * 100.0 / Sent; } }
    }

    // 日本語の仕分けや記録の見方
    public static class Logic
    {
        /// <summary>
        /// Where returns these exact instances, and Rank and Conclusion compare against them, so
        /// the texts act as category keys.
        /// </summary>
        public const string HOME = "家の中（ルーター・Wi-Fi）";
        public const string LINE = "回線（プロバイダー）";
        public const string OUTSIDE = "その先（インターネット）";
        public const string DNSW = "名前を引けない（DNS）";

        // 応答なし（-1）か。-2 は測っていない印なので応答なしには数えない
        static bool Bad(short v) { return v == -1; }

        /// <summary>
        /// Returns null when the internet host answered and DNS was either fine or not measured.
        /// For example, Router 3, Isp -1, Net -1 gives LINE. A -2 Router counts as not failed, so
        /// the check falls through to Isp.
        /// </summary>
        public static string Where(Tick t)
        {
            if (!Bad(t.Net))
                return Bad(t.Dns) ? DNSW : null;   // ネットへ抜けられている
            // Checks run from nearest to farthest, so a dead router wins even when the later hops
            // are also down.
            if (Bad(t.Router)) return HOME;        // 手元で切れている
            if (Bad(t.Isp)) return LINE;           // プロバイダー内で切れている
            return OUTSIDE;                        // その先で切れている
        }

        // ログの列（Where()）を塊にして切れた記録にする。
        // intervalSec は 1 回の観測の間隔（例 5）。
        // minRun 回以上続けて切れていたら記録に残す。それより短いものは残さない。
        // 同じ塊の中で最も多かったところに切れた印を付ける。
        public static List<Outage> Outages(IList<Tick> ticks, double intervalSec, int minRun)
        {
            var list = new List<Outage>();
            Outage cur = null;
            var votes = new Dictionary<string, int>();
            // Shared by every exit point: it keeps the run only when it is long enough, then
            // always resets the run and its votes.
            Action close = () =>
            {
                if (cur != null && cur.Ticks >= minRun)
                {
                    cur.Where = votes.OrderByDescending(v => v.Value).ThenBy(v => Rank(v.Key)).First().Key;
                    list.Add(cur);
                }
                cur = null; votes.Clear();
            };
            foreach (var t in ticks)
            {
                if (t.Gap) close();
                var w = Where(t);
                // A healthy tick ends the run. The next failure starts a new Outage even if it
                // comes one tick later.
                if (w == null) { close(); continue; }   // 戻ったらこの塊はいったん終わり
                if (cur == null) cur = new Outage { Start = t.At };
                // Example with intervalSec 5: failing ticks at 10:00:00, 10:00:05 and 10:00:10
                // give Start 10:00:00, End 10:00:15 and Ticks 3.
                cur.End = t.At.AddSeconds(intervalSec); cur.Ticks++;
                // TryGetValue leaves v at 0 for a new key, so the first vote stores 1.
                int v; votes.TryGetValue(w, out v); votes[w] = v + 1;
            }
            // Flushes a run still open at the end of the list; without this call an outage lasting
            // to the last tick would be dropped.
            close();
            return list;
        }

        static int Rank(string w)
        {   // 票が同じなら、切れた場所として手元に近い側を採る
            if (w == HOME) return 0;
            if (w == LINE) return 1;
            if (w == OUTSIDE) return 2;
            return 3; // DNS
        }

        // ms 配列から応答なしの割合・平均・p95・ゆれ（いずれも ms）
        public static Stat Stats(IEnumerable<short> ms)
        {
            var s = new Stat();
            var ok = new List<int>();
            // prev is -1 when there is no previous successful reply, so no difference is taken
            // across it.
            double dsum = 0; int prev = -1, diffs = 0;
            foreach (var v in ms)
            {
                if (v == -2) continue;     // 測っていない区間
                s.Sent++;
                // A loss resets prev, so jitter never spans a gap. A -2 value is skipped above
                // without resetting prev.
                if (v < 0) { s.Lost++; prev = -1; continue; }
                ok.Add(v);
                if (prev >= 0) { dsum += Math.Abs(v - prev); diffs++; }
                prev = v;
            }
            if (ok.Count > 0)
            {
                s.Avg = ok.Average();
                var sorted = ok.OrderBy(x => x).ToList();
                // Nearest-rank p95. With 20 replies the index is ceil(19)-1 = 18, the 19th
                // smallest value; with 1 reply the index is 0.
                s.P95 = sorted[Math.Min(sorted.Count - 1, (int)Math.Ceiling(sorted.Count * 0.95) - 1)];
            }
            // Jitter is the mean absolute change between consecutive successful replies. Example:
            // 10, 14, 12 gives (4+2)/2 = 3 ms.
            s.Jitter = diffs == 0 ? 0 : dsum / diffs;
            return s;
        }

        // 切れているかどうか（0 時から 23 時ごとにまとめる。どこで切れたかは見ない）
        public static double[] HourLoss(IList<Tick> ticks, out int[] count)
        {
            // count is returned through the out parameter so callers can tell an hour with no
            // samples (0) from an hour with 0% loss.
            var lost = new int[24]; count = new int[24];
            foreach (var t in ticks)
            {
                // Only the internet column is used. Unmeasured ticks are left out of both the
                // numerator and the denominator.
                if (t.Net == -2) continue;
                count[t.At.Hour]++;
                if (t.Net == -1) lost[t.At.Hour]++;
            }
            var pct = new double[24];
            for (int i = 0; i < 24; i++) pct[i] = count[i] == 0 ? 0 : lost[i] * 100.0 / count[i];
            return pct;
        }

        // 途切れの始まりが最も多い連続 4 時間。おおむね半分以上がそこに入るときだけ言う
        public static string HourPattern(IList<Outage> outs)
        {
            if (outs.Count < 3) return "";             // 少なすぎると時間帯は言えない
            var byH = new int[24];
            foreach (var o in outs) byH[o.Start.Hour]++;
            int bestStart = 0, bestSum = 0;
            for (int h = 0; h < 24; h++)
            {
                // The window wraps past midnight, so h = 22 sums hours 22, 23, 0 and 1.
                int s = byH[h] + byH[(h + 1) % 24] + byH[(h + 2) % 24] + byH[(h + 3) % 24];
                // Strict greater-than keeps the earliest starting hour when several windows tie.
                if (s > bestSum) { bestSum = s; bestStart = h; }
            }
            // Needs bestSum of at least (count+1)/2: with 5 outages at least 3 must fall in the
            // window, and with 4 outages also 3.
            if (bestSum * 2 < outs.Count + 1) return "";   // 塊が偏っているとは言えない
            // The end hour wraps, so a window starting at 22 prints as 22〜2.
            return bestStart + "〜" + ((bestStart + 4) % 24) + "時に多い（" + outs.Count + " 回のうち " + bestSum + " 回）";
        }

        // 秒 → 日本語の短い表示（秒の小数は丸める）
        public static string Dur(double sec)
        {
            sec = Math.Round(sec);
            if (sec < 60) return sec + "秒";
            // Example: 125.4 rounds to 125 and prints 2分5秒. Exactly 120 prints 2分 with no seconds
            // part.
            if (sec < 3600) return Math.Floor(sec / 60) + "分" + (sec % 60 > 0 ? sec % 60 + "秒" : "");
            // From one hour up, seconds are dropped: 3725 prints 1時間2分.
            return Math.Floor(sec / 3600) + "時間" + Math.Floor((sec % 3600) / 60) + "分";
        }

        // 貼り付け用の報告文
        public static string Report(IList<Tick> ticks, IList<Outage> outs, string[] names, double intervalSec, string line)
        {
            var sb = new StringBuilder();
            var ic = CultureInfo.InvariantCulture;
            // Returns early because t0 and t1 below index the first and last tick.
            if (ticks.Count == 0) return "まだ記録がありません。";
            DateTime t0 = ticks[0].At, t1 = ticks[ticks.Count - 1].At;
            // Only counts outages that Outages kept, i.e. runs of at least minRun ticks.
            double lostSec = outs.Sum(o => o.Seconds);
            sb.AppendLine("【インターネットの途切れの記録】");
            sb.AppendLine("記録した期間: " + t0.ToString("yyyy/MM/dd HH:mm", ic) + " 〜 " + t1.ToString("yyyy/MM/dd HH:mm", ic)
                + "（" + Dur((t1 - t0).TotalSeconds) + "、" + intervalSec.ToString("0.#", ic) + "秒ごとに確認）");
            if (!string.IsNullOrEmpty(line)) sb.AppendLine("回線: " + line);
            sb.AppendLine("途切れ: " + outs.Count + " 回、合計 " + Dur(lostSec));
            string hp = HourPattern(outs);
            if (hp != "") sb.AppendLine("時間帯: " + hp);
            // Locations are ordered by total outage time, not by how many outages they had.
            var byWhere = outs.GroupBy(o => o.Where).OrderByDescending(g => g.Sum(o => o.Seconds)).ToList();
            if (byWhere.Count > 0)
                sb.AppendLine("切れた場所: " + string.Join("、", byWhere.Select(g => g.Key + " " + g.Count() + "回")));
            sb.AppendLine();
            sb.AppendLine("応答なしの割合（パケットロス）と平均の応答時間:");
            // Index i must match names[i]: router, provider, internet, DNS. names needs at least
            // four entries.
            Func<Tick, short>[] f = { t => t.Router, t => t.Isp, t => t.Net, t => t.Dns };
            for (int i = 0; i < 4; i++)
            {
                // An empty name hides that row. A row is also skipped when every value in its
                // column was -2.
                if (string.IsNullOrEmpty(names[i])) continue;
                var st = Stats(ticks.Select(f[i]));
                if (st.Sent == 0) continue;
                sb.AppendLine("・" + names[i] + ": " + st.LossPct.ToString("0.0", ic) + "%（" + st.Lost + "/" + st.Sent + "）"
                    + "・平均 " + Math.Round(st.Avg) + "ms・ゆれ " + Math.Round(st.Jitter) + "ms");
            }
            if (outs.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("途切れの一覧（長い順に最大30件）:");
                foreach (var o in outs.OrderByDescending(o => o.Seconds).Take(30))
                    sb.AppendLine("・" + o.Start.ToString("MM/dd HH:mm:ss", ic) + " から " + Dur(o.Seconds) + "\u3000" + o.Where);
            }
            sb.AppendLine();
            sb.AppendLine(Conclusion(outs, ticks));
            return sb.ToString().TrimEnd();
        }

        public static string Conclusion(IList<Outage> outs, IList<Tick> ticks)
        {
            // With no kept outages the verdict rests on scattered single losses toward the
            // internet host; 2% or more triggers the warning.
            if (outs.Count == 0)
            {
                var st = Stats(ticks.Select(t => t.Net));
                if (st.LossPct >= 2)
                    return "長い途切れはありませんが、応答なしが " + st.LossPct.ToString("0.0", CultureInfo.InvariantCulture) + "% あり、動画や通話が乱れることがあります。";
                return "記録した間、途切れはありませんでした。";
            }
            // The dominant cause is the location with the largest total outage time, the same
            // ordering Report uses.
            string top = outs.GroupBy(o => o.Where).OrderByDescending(g => g.Sum(o => o.Seconds)).First().Key;
            if (top == HOME) return "家のルーターまでの間で切れています。ルーターの再起動・Wi-Fi の電波・LAN ケーブルを先に確かめてください。";
            if (top == LINE) return "家のルーターまでは届いていて、その先の回線（プロバイダー側）で切れています。この記録をプロバイダーに見せて調べてもらってください。";
            if (top == DNSW) return "つながってはいますが、名前を引く仕組み（DNS）が答えない時間があります。ルーターや Windows の DNS の設定を変えると直ることがあります。";
            return "家のルーターとプロバイダーの入り口までは届いていて、その先で切れています。プロバイダーの先の混雑や障害が考えられます。";
        }

        // 記録の CSV（日時と各地点の応答・状態）
        public static string Csv(IList<Tick> ticks)
        {
            // Rows end in CRLF, and the last column uses the same Where labels, with OK for a
            // healthy tick.
            var sb = new StringBuilder("日時,ルーター(ms),プロバイダー(ms),インターネット(ms),DNS(ms),状態\r\n");
            var ci = CultureInfo.InvariantCulture;
            // -1 is written as 応答なし and -2 as an empty cell, so spreadsheets keep the two cases
            // apart.
            Func<short, string> ms = v => v == -1 ? "応答なし" : v == -2 ? "" : v.ToString(ci);
            foreach (var t in ticks)
            {
                var w = Where(t);
                sb.Append(t.At.ToString("yyyy-MM-dd HH:mm:ss", ci) + ","
                    + ms(t.Router) + "," + ms(t.Isp) + "," + ms(t.Net) + "," + ms(t.Dns) + ","
                    + (w ?? "OK") + "\r\n");
            }
            return sb.ToString();
        }

        // 届いている IP が家の中（プロバイダーの段へ抜けていない印）か
        public static bool IsPrivate(string ip)
        {
            // An empty or unparsable address counts as private, so PickIsp never takes it as the
            // provider hop.
            if (string.IsNullOrEmpty(ip)) return true;
            ip = ip.ToLowerInvariant();
            if (ip.Contains(":"))
                return ip.StartsWith("fe80") || ip.StartsWith("fc") || ip.StartsWith("fd") || ip == "::1";
            var o = ip.Split('.').Select(s => { int n; return int.TryParse(s, out n) ? n : -1; }).ToArray();
            // Any text that does not split into four dotted parts counts as private.
            if (o.Length != 4) return true;
            if (o[0] == 10 || o[0] == 127) return true;
            if (o[0] == 192 && o[1] == 168) return true;
            if (o[0] == 172 && o[1] >= 16 && o[1] <= 31) return true;
            if (o[0] == 169 && o[1] == 254) return true;
            if (o[0] == 100 && o[1] >= 64 && o[1] <= 127) return true;
            return false;
        }

        // 手元から2つ目以降で、家の中ではない最初の IP ＝ プロバイダーの入り口
        public static string PickIsp(IList<string> hops)
        {
            // Skips hop 0, which is normally the home router.
            foreach (var h in hops.Skip(1))
                if (!string.IsNullOrEmpty(h) && !IsPrivate(h)) return h;
            // If no public hop exists, returns the first non-empty hop after the router, or an
            // empty string. Find checks the result with IsPrivate again.
            return hops.Skip(1).FirstOrDefault(h => !string.IsNullOrEmpty(h)) ?? "";
        }

        public static string State(Tick t)
        {
            var w = Where(t);
            return w == null ? "つながっています" : (w == DNSW ? "名前を引けません（DNS）" : "切れています：" + w);
        }
    }

    // 何を見張るか
    public class Targets
    {
        public string Router = "";   // 家のルーター（空は経路の1つ目）
        public string Isp = "";      // プロバイダーの入り口（自動。直せる）
        public bool IspV6;
        /// <summary>
        /// The environment variables override the default internet targets for IPv4 and IPv6.
        /// </summary>
        public string Net = Environment.GetEnvironmentVariable("RENRINIX_NET") ?? "1.1.1.1";
        public string Net6 = Environment.GetEnvironmentVariable("RENRINIX_NET6") ?? "2606:4700:4700::1111";
        public string Line = "";     // 回線の説明（報告文へ渡す）
    }

    // 実際に見る（ping と TCP と DNS）。Once で並列にしている
    public static class Probe
    {
        /// <summary>
        /// Timeout in milliseconds, shared by ping, traceroute hops and the TCP connect.
        /// </summary>
        const int TIMEOUT = 1000;
        static readonly byte[] Buf = new byte[32];
        static readonly Random Rnd = new Random();

        /// <summary>
        /// Returns the default gateway of an up, non-loopback, non-tunnel interface, or an empty
        /// string on any failure.
        /// </summary>
        public static string Gateway()
        {
            try
            {
                var addrs = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .SelectMany(n => n.GetIPProperties().GatewayAddresses.Select(g => g.Address))
                    .Where(a => a != null && !a.Equals(IPAddress.Any) && !a.Equals(IPAddress.IPv6Any))
                    .ToList();
                var v4 = addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                var v6 = addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetworkV6);
                // An IPv4 gateway is preferred when both families exist.
                var pick = v4 ?? v6;
                // Removes the %zone suffix that IPv6 link-local addresses carry.
                return pick == null ? "" : pick.ToString().Split('%')[0];
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Traceroute by TTL: each entry is the address that answered at that hop, or empty when
        /// both attempts failed, so index 0 is the first hop.
        /// </summary>
        public static List<string> Hops(string dest, int max)
        {
            var hops = new List<string>();
            using (var ping = new Ping())
            {
                for (int ttl = 1; ttl <= max; ttl++)
                {
                    string ip = "";
                    for (int k = 0; k < 2 && ip == ""; k++)
                    {
                        try
                        {
                            // With dontFragment true and a small TTL, the replying router's
                            // address comes back as TtlExpired.
                            var r = ping.Send(dest, TIMEOUT, Buf, new PingOptions(ttl, true));
                            if (r.Status == IPStatus.TtlExpired || r.Status == IPStatus.Success)
                                ip = r.Address.ToString();
                        }
                        catch (Exception) { }
                    }
                    hops.Add(ip);
                }
            }
            return hops;
        }

        public static Targets Find()
        {
            var t = new Targets { Router = Gateway() };
            var path = Hops(t.Net, 3);
            var isp = Logic.PickIsp(path);
            // When IPv4 shows no public hop within three steps, the IPv6 path is tried; only a
            // public IPv6 hop replaces it and sets IspV6.
            if (isp == "" || Logic.IsPrivate(isp))
            {
                try
                {
                    var p2 = Hops(t.Net6, 3);
                    var pi = Logic.PickIsp(p2);
                    if (pi != "" && !Logic.IsPrivate(pi)) { isp = pi; t.IspV6 = true; }
                }
                catch (Exception) { }
            }
            t.Isp = isp;
            // Falls back to the first traceroute hop when no gateway address was found.
            if (t.Router == "" && path.Count > 0) t.Router = path[0];
            t.Line = t.IspV6 ? "IPv6（IPoE など）でプロバイダーの入り口を見張り" : "";
            return t;
        }

        /// <summary>
        /// Returns -2 for an empty host so an unset target reads as not measured, not as lost.
        /// </summary>
        public static int Ping1(string host)
        {
            if (string.IsNullOrEmpty(host)) return -2;
            try
            {
                using (var p = new Ping())
                {
                    var r = p.Send(host, TIMEOUT, Buf);
                    // Round-trip time is clamped to 0–30000 so it fits in a Tick short.
                    return r.Status == IPStatus.Success ? (int)Math.Min(30000, Math.Max(0, r.RoundtripTime)) : -1;
                }
            }
            catch (Exception) { return -1; }
        }

        public static int Tcp(string host)
        {
            try
            {
                // The socket family follows the address form: text with a colon is treated as
                // IPv6.
                using (var c = new TcpClient(host.Contains(":") ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork))
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    var task = c.ConnectAsync(host, 443);
                    // Waits up to TIMEOUT for a connect to port 443; a timeout or failed connect
                    // returns -1.
                    if (!task.Wait(TIMEOUT) || !c.Connected) return -1;
                    return (int)sw.ElapsedMilliseconds;
                }
            }
            catch (Exception) { return -1; }
        }

        // 存在しない名前を引き、答えが返ってくれば（「見つからない」でも）DNS は生きている
        public static int Dns()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // A new random name on each call means every lookup asks for a different name.
            string name = "solsavik" + Rnd.Next(100000, 999999) + ".example.com";
            var task = Task.Run(() =>
            {
                try { System.Net.Dns.GetHostAddresses(name); return true; }
                catch (SocketException s)
                {   // 存在しない名前なので引けないが、引けないと返ってきたなら生きている
                    return s.SocketErrorCode == SocketError.HostNotFound || s.SocketErrorCode == SocketError.NoData;
                }
                catch (Exception) { return false; }
            });
            // The wait is 2500 ms, longer than the 1000 ms used for the other probes.
            if (!task.Wait(2500)) return -1;
            return task.Result ? (int)sw.ElapsedMilliseconds : -1;
        }

        // 1 回の観測。各地点を並列に見る
        public static Tick Once(Targets tg, bool withDns)
        {
            // The timestamp is taken before the probes start, so At marks the start of the
            // observation.
            DateTime t = DateTime.Now;
            var ta = Task.Run(() => Ping1(tg.Router));
            var tb = Task.Run(() => Ping1(tg.Isp));
            // When ping to the internet host fails, a TCP connect is tried, so networks that drop
            // ping but pass HTTPS do not read as down.
            var tc = Task.Run(() => { var v = Ping1(tg.Net); return v < 0 ? Tcp(tg.Net) : v; });
            // Without DNS the slot is filled with -2, which Where treats as no DNS problem.
            var td = withDns ? Task.Run(() => Dns()) : Task.FromResult(-2);
            // Waits for all four probes, so one call takes as long as its slowest probe.
            Task.WaitAll(ta, tb, tc, td);
            return new Tick(t, ta.Result, tb.Result, tc.Result, td.Result);
        }
    }
}
