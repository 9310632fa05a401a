/*
 * Runs the watcher window off-screen as a self-test, printing OK or NG per check and returning the
 * failure count. It pumps messages until six ticks arrive or 40 seconds pass, then checks the
 * router, internet and DNS results, labels, report text and today's CSV log. It then measures CPU
 * and memory over ten seconds, saves a screenshot into the folder in args[1] and closes the
 * window.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace RenriNix {
    static class SelfTest {
        public static int Run(string[] args) {
            var sw = Stopwatch.StartNew();
            int ng = 0;
            // Each failed check increments ng, which Run returns, so zero means every check
            // passed.
            Action<bool, string> ok = (c, w) => { Console.WriteLine((c ? "OK " : "NG ") + w); if (!c) ng++; };

            var app = new App(false) { StartPosition = FormStartPosition.Manual, Location = new Point(-5000, -5000), ShowInTaskbar = false };
            app.Show();
            Application.DoEvents();
            Console.WriteLine("窓まで " + sw.ElapsedMilliseconds + " ms");
            // Messages are pumped between sleeps; the 40-second cap ends the wait even if fewer
            // than six ticks arrive.
            while (app.ticks.Count < 6 && sw.ElapsedMilliseconds < 40000) { Application.DoEvents(); Thread.Sleep(10); }
            Console.WriteLine("見張る先を探すまで " + app.FindMs + " ms・ルーター " + app.tg.Router + "・プロバイダー " + app.tg.Isp + (app.tg.IspV6 ? "（IPv6）" : ""));
            ok(app.ticks.Count >= 6, "6回測れた（" + app.ticks.Count + "）");
            ok(app.tg.Router != "", "ルーターが見つかる");
            ok(app.ticks.All(t => t.Net != -2), "インターネットを毎回測る");
            ok(app.ticks.Count(t => t.Net >= 0) >= 5, "インターネットに届く");
            ok(app.ticks.Any(t => t.Dns != -2), "DNS も測る");
            ok(app.head.Text.Contains("つながっています") || app.head.Text.Contains("切れて"), "上の言葉: " + app.head.Text);
            ok(app.now[2].Text.StartsWith("インターネット "), "今の値: " + string.Join(" / ", app.now.Select(l => l.Text)));
            var rep = app.ReportText();
            ok(rep.StartsWith("【インターネットの途切れの記録】") && rep.Contains("インターネット " + app.tg.Net), "報告文");
            var csv = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenriNixWatch", DateTime.Now.ToString("yyyy-MM-dd") + ".csv");
            ok(File.Exists(csv), "記録のファイル");

            // 見張り中の負荷
            var p = Process.GetCurrentProcess();
            var cpu1 = p.TotalProcessorTime;
            var w = Stopwatch.StartNew();
            while (w.ElapsedMilliseconds < 10000) { Application.DoEvents(); Thread.Sleep(20); }
            p.Refresh();
            // Processor time over wall time, divided across cores: 50 ms over 10000 ms on 4 cores
            // gives 0.5 / 4 = 0.125 %.
            Console.WriteLine("見張り中の CPU " + ((p.TotalProcessorTime - cpu1).TotalMilliseconds / w.ElapsedMilliseconds * 100 / Environment.ProcessorCount).ToString("0.00") + " %（10秒）・メモリ " + p.WorkingSet64 / 1048576 + " MB");

            using (var bmp = new Bitmap(app.Width, app.Height)) {
                app.DrawToBitmap(bmp, new Rectangle(0, 0, app.Width, app.Height));
                bmp.Save(Path.Combine(args[1], "netwatch.png"));
            }
            Console.WriteLine(rep.Replace("\r\n", "\n"));
            app.Close();
            Console.WriteLine(ng == 0 ? "ALL OK" : "NG " + ng);
            return ng;
        }
    }
}
