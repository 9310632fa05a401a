/*
 * Watches a home connection by probing a router, a provider entry point, an internet host and DNS
 * at a chosen interval, logging every result to a daily CSV and showing a live graph and outage
 * list in a window that can hide in the tray. The background thread started by Start first calls
 * Probe.Find to pick targets, then loops over Probe.Once and hands each Tick to the UI thread with
 * BeginInvoke. On the UI thread, Add appends the tick, writes it, rebuilds outages through Full,
 * raises alerts and refreshes the list. The running, gapNext and sec fields are shared between the
 * two threads. Main allows a single instance through a named mutex before building the form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RenriNix {
    class App : Form {
        /// <summary>
        /// Per-user Run key; the value written here holds the quoted executable path plus --tray,
        /// so a logon start opens minimized.
        /// </summary>
        const string RUN = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        /// <summary>
        /// Holds settings.txt and one CSV log per day.
        /// </summary>
        static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenriNixWatch");
        static readonly Color Ink = Color.FromArgb(40, 34, 30), Paper = Color.FromArgb(255, 253, 248);
        static readonly Color Green = Color.FromArgb(30, 125, 60), Red = Color.FromArgb(200, 50, 40), Soft = Color.FromArgb(120, 112, 104);
        /// <summary>
        /// One colour per series in the fixed order router, provider, internet, DNS; the now
        /// labels, TargetName and Draw's which index all use this order.
        /// </summary>
        static readonly Color[] Line = { Color.FromArgb(52, 120, 200), Color.FromArgb(150, 100, 200), Color.FromArgb(232, 137, 12), Color.FromArgb(40, 150, 140) };
        /// <summary>
        /// Probe intervals in seconds; settings.txt stores the value itself, not the combo index.
        /// </summary>
        static readonly int[] Secs = { 1, 2, 5, 10 };
        /// <summary>
        /// Graph spans in minutes, where 0 means the whole history; index 0 (10 minutes) is the
        /// only span that honours focusAt in Draw.
        /// </summary>
        static readonly int[] Spans = { 10, 60, 6 * 60, 24 * 60, 0 };

        public readonly Label head = new Label { Dock = DockStyle.Top, Height = 44, Padding = new Padding(14, 8, 8, 0), Font = new Font("Yu Gothic UI", 15, FontStyle.Bold), ForeColor = Ink, Text = "見張る先を探しています…（10秒ほど）" };
        public readonly Label sub = new Label { Dock = DockStyle.Top, Height = 26, Padding = new Padding(16, 2, 8, 0), ForeColor = Soft };
        public readonly Label[] now = new Label[4];
        readonly Panel graph = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        public readonly ListView lv = new ListView { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill, HeaderStyle = ColumnHeaderStyle.Nonclickable };
        readonly Button startBtn = new Button { Text = "■ 止める", AutoSize = true, Height = 28 };
        readonly Button copy = new Button { Text = "📋 報告文をコピー", AutoSize = true, Height = 28 };
        readonly Button csv = new Button { Text = "💾 CSV で保存", AutoSize = true, Height = 28 };
        readonly ComboBox every = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70 };
        readonly ComboBox span = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
        readonly CheckBox sound = new CheckBox { Text = "🔔 切れたら音", AutoSize = true, Margin = new Padding(10, 6, 0, 0) };
        readonly CheckBox auto = new CheckBox { Text = "Windows の起動時に始める", AutoSize = true, Margin = new Padding(10, 6, 0, 0) };
        readonly NotifyIcon tray = new NotifyIcon { Text = "ネコ回線みはり" };
        readonly System.Windows.Forms.Timer ui = new System.Windows.Forms.Timer { Interval = 1000 };

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool SetProcessDpiAwarenessContext(IntPtr v);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr a, IntPtr b);
        /// <summary>
        /// Forces a collection, then passes -1 for both sizes so Windows trims the working set; any
        /// failure is ignored.
        /// </summary>
        static void Trim() { try { GC.Collect(); SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, new IntPtr(-1), new IntPtr(-1)); } catch { } }

        /// <summary>
        /// Grows by one entry per probe in Add, on the UI thread only.
        /// </summary>
        public readonly List<Tick> ticks = new List<Tick>();
        /// <summary>
        /// Replaced as a whole by Full after every tick.
        /// </summary>
        public List<Outage> outs = new List<Outage>();
        public Targets tg;
        /// <summary>
        /// Set once the first Probe.Find returns; until then Status does nothing and Draw shows the
        /// searching text.
        /// </summary>
        public bool Ready;
        public long FindMs;

        /// <summary>
        /// Volatile because the UI thread writes these and the worker loop reads them; gapNext is
        /// set by the UI on resume or restart and cleared by the worker on the next tick.
        /// </summary>
        volatile bool running = true, gapNext;
        Thread worker;
        StreamWriter log;
        string logDay = "";
        /// <summary>
        /// Cut state of the previous tick, so the sound and balloons fire only on a change, not on
        /// every failing tick.
        /// </summary>
        bool wasDown;
        /// <summary>
        /// Current interval in seconds; read by the worker at each loop and by Full for its time
        /// windows.
        /// </summary>
        double sec = 2;

        public App(bool toTray) {
            Text = "ネコ回線みはり";
            Font = new Font("Yu Gothic UI", 9.5f);
            ClientSize = new Size(900, 640);
            MinimumSize = new Size(620, 480);
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Paper;
            // Falls back to the stock application icon when the executable's own icon can't be
            // read.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); tray.Icon = Icon; } catch { tray.Icon = SystemIcons.Application; }
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 30, Padding = new Padding(12, 2, 0, 0), WrapContents = false };
            for (int i = 0; i < 4; i++) { now[i] = new Label { AutoSize = true, Margin = new Padding(0, 4, 18, 0), ForeColor = Line[i], Font = new Font("Yu Gothic UI", 9.5f, FontStyle.Bold) }; top.Controls.Add(now[i]); }
            var ctl = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 38, Padding = new Padding(8, 4, 0, 0), WrapContents = false };
            foreach (int s in Secs) every.Items.Add(s + "秒ごと");
            foreach (int m in Spans) span.Items.Add(m == 0 ? "全部" : m < 60 ? m + "分" : (m / 60) + "時間");
            ctl.Controls.AddRange(new Control[] { startBtn, copy, csv, new Label { Text = "確認", AutoSize = true, Margin = new Padding(10, 7, 2, 0) },
                every, new Label { Text = "グラフ", AutoSize = true, Margin = new Padding(10, 7, 2, 0) }, span, sound, auto });

            lv.Columns.Add("始まり", 150); lv.Columns.Add("長さ", 90); lv.Columns.Add("どこで切れたか", 260); lv.Columns.Add("終わり", 150);
            var lower = new Panel { Dock = DockStyle.Bottom, Height = 160 };
            lower.Controls.Add(lv);
            lower.Controls.Add(new Label { Dock = DockStyle.Top, Height = 22, Padding = new Padding(8, 4, 0, 0), Text = "途切れの一覧（2回続けて応答がない時から。1回だけの取りこぼしは「応答なしの割合」に入ります）", ForeColor = Soft });
            graph.Paint += Draw;
            graph.Resize += (o, e) => graph.Invalidate();
            // DoubleBuffered is not public on Panel, so it is set by reflection to stop flicker
            // when the graph repaints every second.
            typeof(Panel).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(graph, true, null);
            // WinForms docks the last-added control first, so head ends up at the very top, then
            // sub, top and ctl, while graph, added first, fills whatever space is left.
            Controls.Add(graph);
            Controls.Add(lower);
            Controls.Add(ctl);
            Controls.Add(top);
            Controls.Add(sub);
            Controls.Add(head);
            new ToolTip().SetToolTip(copy, "プロバイダーやマンションの管理会社に送れる文にしてコピーします（いつ・何秒・どこで切れたか、応答なしの割合）");

            var cfg = LoadSettings();
            // An unknown saved value gives IndexOf -1, which is clamped to 0; a saved 3, for
            // example, becomes 1 second.
            every.SelectedIndex = Math.Max(0, Array.IndexOf(Secs, cfg.Item1));
            span.SelectedIndex = 1;
            sound.Checked = cfg.Item2;
            // sec comes from the selected index, not the raw setting, so it is always one of the
            // Secs values.
            sec = Secs[every.SelectedIndex];
            // The checkbox is set before its CheckedChanged handler is attached, so loading the
            // current state never rewrites the registry.
            try { using (var k = Registry.CurrentUser.OpenSubKey(RUN)) auto.Checked = k != null && k.GetValue("RenriNixWatch") != null; } catch { }
            every.SelectedIndexChanged += (o, e) => { sec = Secs[every.SelectedIndex]; SaveSettings(); };
            sound.CheckedChanged += (o, e) => SaveSettings();
            // Dropping focusAt makes Draw fall back to a window ending at the newest tick.
            span.SelectedIndexChanged += (o, e) => { focusAt = null; graph.Invalidate(); };
            auto.CheckedChanged += (o, e) => {
                try { using (var k = Registry.CurrentUser.CreateSubKey(RUN)) { if (auto.Checked) k.SetValue("RenriNixWatch", "\"" + Application.ExecutablePath + "\" --tray"); else k.DeleteValue("RenriNixWatch", false); } }
                catch (Exception ex) { sub.Text = "⚠ 設定できませんでした（" + ex.Message + "）"; }
            };
            // Restarting sets gapNext so the graph line is not joined across the paused stretch.
            startBtn.Click += (o, e) => { running = !running; startBtn.Text = running ? "■ 止める" : "▶ 始める"; if (running) gapNext = true; Status(); };
            copy.Click += (o, e) => { try { Clipboard.SetText(ReportText()); sub.Text = "報告文をコピーしました。メールや問い合わせの欄に貼り付けられます"; } catch (Exception ex) { sub.Text = "⚠ コピーできませんでした（" + ex.Message + "）"; } };
            csv.Click += (o, e) => SaveCsv();
            // Setting span to index 0 fires its handler, which clears focusAt, so focusAt must be
            // assigned afterwards or it would be lost.
            lv.DoubleClick += (o, e) => { if (lv.SelectedItems.Count > 0) { span.SelectedIndex = 0; focusAt = ((Outage)lv.SelectedItems[0].Tag).Start; graph.Invalidate(); } };
            tray.DoubleClick += (o, e) => { Show(); WindowState = FormWindowState.Normal; Activate(); tray.Visible = false; };
            // Minimising hides the form and shows the tray icon instead; the tray double-click
            // reverses this.
            Resize += (o, e) => { if (WindowState == FormWindowState.Minimized) { Hide(); tray.Visible = true; Trim(); } };
            SystemEvents.PowerModeChanged += Power;
            // Skips the repaint while hidden; Add also refreshes after each tick, so this mainly
            // keeps the text current while stopped.
            ui.Tick += (o, e) => { if (Visible && WindowState != FormWindowState.Minimized) { Status(); graph.Invalidate(); } };
            // Start waits for Shown so the window handle exists before the worker calls
            // BeginInvoke; with toTray, minimising here triggers the Resize handler that hides to
            // the tray.
            Shown += (o, e) => {
                if (toTray) WindowState = FormWindowState.Minimized;
                Start();
                ui.Start();
            };
            // The worker loop ends once the form is disposed, and as a background thread it does
            // not keep the process alive.
            FormClosed += (o, e) => { running = false; SystemEvents.PowerModeChanged -= Power; tray.Visible = false; tray.Dispose(); try { if (log != null) log.Dispose(); } catch { } };
        }

        void Power(object s, PowerModeChangedEventArgs e) { if (e.Mode == PowerModes.Resume) gapNext = true; }   // 画面を閉じていた時間は記録に残さない

        /// <summary>
        /// The file holds "seconds,flag", for example "5,1"; any read or parse failure gives 2
        /// seconds with sound off.
        /// </summary>
        Tuple<int, bool> LoadSettings() { try { var f = File.ReadAllText(Path.Combine(Dir, "settings.txt")).Split(','); return Tuple.Create(int.Parse(f[0]), f[1] == "1"); } catch { return Tuple.Create(2, false); } }
        /// <summary>
        /// Errors are ignored, so a failed write only loses the setting.
        /// </summary>
        void SaveSettings() { try { Directory.CreateDirectory(Dir); File.WriteAllText(Path.Combine(Dir, "settings.txt"), (int)sec + "," + (sound.Checked ? "1" : "0")); } catch { } }

        void Start() {
            var sw = Stopwatch.StartNew();
            worker = new Thread(() => {
                // Target discovery blocks this thread, not the UI; FindMs records how long it
                // took.
                tg = Probe.Find();
                FindMs = sw.ElapsedMilliseconds;
                int n = 0; DateTime prev = DateTime.MinValue;
                // If the form is already gone, BeginInvoke throws and the thread ends without
                // probing.
                try { BeginInvoke((Action)(() => { Ready = true; Status(); })); } catch { return; }
                while (!IsDisposed) {
                    // The deadline is taken before probing, so the interval runs from start to
                    // start; a probe slower than sec means no sleep at all.
                    var next = DateTime.Now.AddSeconds(sec);
                    if (running) {
                        // The second argument is true on the first probe and every fifth after it
                        // (n = 0, 5, 10...).
                        var t = Probe.Once(tg, n++ % 5 == 0);
                        // With sec = 2, a tick arriving more than 11 seconds after the previous
                        // one is marked as a gap, which covers sleep or a stalled loop even
                        // without gapNext.
                        if (gapNext || (prev != DateTime.MinValue && (t.At - prev).TotalSeconds > sec * 3 + 5)) { t.Gap = true; gapNext = false; }
                        prev = t.At;
                        try { BeginInvoke((Action)(() => Add(t))); } catch { break; }
                        // Runs once, after the sixth probe.
                        if (n == 6) try { BeginInvoke((Action)(() => Trim())); } catch { }   // 最初だけ。10秒ほど探して使わなくなる分を返す
                        // Every 30 probes, while the router or provider is unknown, discovery is
                        // retried; only non-empty results overwrite, so a known target is never
                        // cleared.
                        if (n % 30 == 0 && (string.IsNullOrEmpty(tg.Router) || string.IsNullOrEmpty(tg.Isp))) {
                            var f = Probe.Find();
                            if (f.Router != "") tg.Router = f.Router;
                            if (f.Isp != "") { tg.Isp = f.Isp; tg.IspV6 = f.IspV6; }
                        }
                    }
                    var w = next - DateTime.Now;
                    if (w > TimeSpan.Zero) Thread.Sleep(w);
                }
            }) { IsBackground = true, Priority = ThreadPriority.BelowNormal };
            worker.Start();
        }

        /// <summary>
        /// Runs on the UI thread for each tick, in the order store, log, rebuild outages, alert,
        /// refresh.
        /// </summary>
        void Add(Tick t) {
            ticks.Add(t);
            Write(t);
            outs = Full();
            // A cut needs the current tick and the one before it to both fail, and the current
            // failure must not be DNSW, matching the list label's two-misses rule.
            bool cut = Logic.Where(t) != null && Logic.Where(t) != Logic.DNSW && ticks.Count >= 2 && Logic.Where(ticks[ticks.Count - 2]) != null;
            if (cut && !wasDown) {
                if (sound.Checked) System.Media.SystemSounds.Exclamation.Play();
                if (tray.Visible) tray.ShowBalloonTip(4000, "インターネットが切れました", Logic.Where(t), ToolTipIcon.Warning);
            }
            // On recovery, the balloon reports the duration and place of the latest outage.
            if (!cut && wasDown && outs.Count > 0) { var o = outs[outs.Count - 1]; if (tray.Visible) tray.ShowBalloonTip(4000, "つながりました", Logic.Dur(o.Seconds) + " 切れていました（" + o.Where + "）", ToolTipIcon.Info); }
            wasDown = cut;
            var lastEnd = outs.Count > 0 ? outs[outs.Count - 1].End : DateTime.MinValue;   // 続いている途切れは長さが伸びる
            // The list is rebuilt only when the outage count or the last outage's end changes, not
            // on every tick.
            if (outs.Count != lastOut || lastEnd != lastOutEnd) { lastOut = outs.Count; lastOutEnd = lastEnd; FillList(); }
            if (Visible && WindowState != FormWindowState.Minimized) { Status(); graph.Invalidate(); }
        }

        int lastOut, lastScan;
        DateTime lastOutEnd;
        DateTime? focusAt;   // 一覧の行を2回クリックしたら、その前後5分を見る

        /// <summary>
        /// Outages that ended more than four intervals before the newest tick are treated as final
        /// and kept; only ticks from the end of the last kept outage onward are rescanned. With sec
        /// = 2 and a newest tick at 12:00:20, outages ending before 12:00:12 are kept.
        /// </summary>
        List<Outage> Full() {
            var keep = outs.Where(o => o.End < ticks[Math.Max(0, ticks.Count - 1)].At.AddSeconds(-sec * 4)).ToList();
            var from = keep.Count > 0 ? keep[keep.Count - 1].End : DateTime.MinValue;
            // The search starts at lastScan so old ticks are not walked again; if none match, only
            // the newest tick is rescanned.
            int i = ticks.FindIndex(lastScan, x => x.At >= from);
            if (i < 0) i = ticks.Count - 1;
            // The Start filter stops an outage that begins before the cut point from being added
            // twice.
            var again = Logic.Outages(ticks.GetRange(i, ticks.Count - i), sec, 2).Where(o => o.Start >= from).ToList();
            lastScan = Math.Max(0, i);
            keep.AddRange(again);
            return keep;
        }

        /// <summary>
        /// Opens one file per tick date, appending if it exists; a new file first gets the header
        /// that Logic.Csv writes for an empty array.
        /// </summary>
        void Write(Tick t) {
            try {
                var day = t.At.ToString("yyyy-MM-dd");
                if (day != logDay) {
                    if (log != null) log.Dispose();
                    Directory.CreateDirectory(Dir);
                    var file = Path.Combine(Dir, day + ".csv");
                    bool isNew = !File.Exists(file);
                    log = new StreamWriter(file, true, new UTF8Encoding(true));
                    if (isNew) log.Write(Logic.Csv(new Tick[0]));
                    logDay = day;
                }
                var line = Logic.Csv(new[] { t });
                // Logic.Csv always emits its header, so everything up to the first CRLF is cut off
                // and only the data row is written.
                log.Write(line.Substring(line.IndexOf("\r\n") + 2));
                // Flushes every 15 ticks and on any failing tick, so failures reach disk promptly;
                // all errors are swallowed.
                if (ticks.Count % 15 == 0 || Logic.Where(t) != null) log.Flush();
            } catch { }
        }

        /// <summary>
        /// An empty string means the router or provider was not found, and Status shows that as not
        /// found.
        /// </summary>
        string TargetName(int i) {
            if (tg == null) return "";
            switch (i) {
                case 2: return "インターネット " + tg.Net;
                case 1: return tg.Isp != "" ? "プロバイダーの入り口 " + tg.Isp : "";
                case 0: return tg.Router != "" ? "ルーター " + tg.Router : "";
                default: return "DNS";
            }
        }

        public string ReportText() {
            return Logic.Report(ticks, outs, new[] { TargetName(0), TargetName(1), TargetName(2), TargetName(3) }, sec, tg == null ? "" : tg.Line);
        }

        void Status() {
            if (!Ready) return;
            if (ticks.Count == 0) { head.Text = "見張りを始めました"; return; }
            var last = ticks[ticks.Count - 1];
            var where = Logic.Where(last);
            head.Text = !running ? "止めています（▶ 始める で続きから）" : (where == null ? "✅ " : "⚠ ") + Logic.State(last);
            head.ForeColor = !running ? Soft : (where == null ? Green : Red);
            var total = outs.Sum(o => o.Seconds);
            sub.Text = "見張り始めて " + Logic.Dur((last.At - ticks[0].At).TotalSeconds) + "・途切れ " + outs.Count + " 回（合計 " + Logic.Dur(total) + "）・インターネットの応答なし " + Logic.Stats(ticks.Select(x => x.Net)).LossPct.ToString("0.0") + "%";
            // Not every tick measures DNS (-2), so the latest tick that did is shown.
            var dns = ticks.LastOrDefault(x => x.Dns != -2).Dns;
            var vs = new short[] { last.Router, last.Isp, last.Net, dns };
            var names = new[] { "ルーター", "プロバイダー", "インターネット", "DNS" };
            // -1 is shown as no response and -2 as a dash; otherwise the value is in milliseconds.
            for (int i = 0; i < 4; i++) now[i].Text = names[i] + " " + ((i < 2 && TargetName(i) == "") ? "（見つからない）" : (vs[i] == -1 ? "✕ 応答なし" : vs[i] == -2 ? "—" : vs[i] + "ms"));
        }

        void FillList() {
            lv.BeginUpdate();
            lv.Items.Clear();
            // Newest first; the Tag carries the outage for the double-click handler.
            foreach (var o in outs.AsEnumerable().Reverse()) {
                var it = new ListViewItem(new[] { o.Start.ToString("MM/dd HH:mm:ss"), Logic.Dur(o.Seconds), o.Where, o.End.ToString("MM/dd HH:mm:ss") });
                it.Tag = o;
                it.ForeColor = o.Where == Logic.HOME ? Color.FromArgb(150, 80, 0) : Red;
                lv.Items.Add(it);
            }
            lv.EndUpdate();
        }

        /// <summary>
        /// The window is the chosen span ending at the newest tick, clipped to the first tick; L,
        /// R, T and B are the margins for the axis labels.
        /// </summary>
        void Draw(object o, PaintEventArgs e) {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.White);
            int W = graph.ClientSize.Width, H = graph.ClientSize.Height, L = 46, R = 12, T = 10, B = 26;
            if (W < 120 || H < 80) return;
            using (var font = new Font("Yu Gothic UI", 8f))
            using (var soft = new SolidBrush(Soft)) {
                if (ticks.Count == 0) { g.DrawString(Ready ? "最初の結果を待っています…" : "見張る先を探しています…", font, soft, L, T + 10); return; }
                int m = Spans[Math.Max(0, span.SelectedIndex)];
                var end = ticks[ticks.Count - 1].At;
                var beg = m == 0 || end.AddMinutes(-m) < ticks[0].At ? ticks[0].At : end.AddMinutes(-m);
                // A focused row centres a 10-minute window on it; focusAt 12:00 shows 11:55 to
                // 12:05.
                if (focusAt != null && m == 10) { beg = focusAt.Value.AddMinutes(-5); end = beg.AddMinutes(10); }
                // A minimum width of 60 seconds keeps X from dividing by zero when only one tick
                // exists.
                if ((end - beg).TotalSeconds < 60) end = beg.AddSeconds(60);
                double top = 100;
                int k = ticks.FindIndex(x => x.At >= beg); if (k < 0) k = 0;
                for (int i = k; i < ticks.Count && ticks[i].At <= end; i++) {
                    var t = ticks[i];
                    top = Math.Max(top, Math.Max(Math.Max(t.Router, t.Isp), Math.Max(t.Net, t.Dns)));
                }
                // The top is rounded up to a fixed scale; a peak of 340 ms gives 500, and anything
                // above 1000 is clipped by Y.
                top = top <= 100 ? 100 : top <= 200 ? 200 : top <= 500 ? 500 : 1000;
                Func<DateTime, float> X = d => (float)(L + (d - beg).TotalSeconds / (end - beg).TotalSeconds * (W - L - R));
                Func<double, float> Y = v => (float)(T + (1 - Math.Min(v, top) / top) * (H - T - B));
                using (var grid = new Pen(Color.FromArgb(238, 232, 224))) {
                    for (int i = 0; i <= 4; i++) { var v = top * i / 4; g.DrawLine(grid, L, Y(v), W - R, Y(v)); g.DrawString(v + "ms", font, soft, 2, Y(v) - 7); }
                }
                var range = end - beg;
                // Over 20 hours the date is shown, and under 10 minutes the seconds.
                var fmt = range.TotalHours > 20 ? "MM/dd HH:mm" : range.TotalMinutes < 10 ? "HH:mm:ss" : "HH:mm";
                for (int i = 0; i <= 4; i++) {
                    var t = beg.AddSeconds(range.TotalSeconds * i / 4); var s = t.ToString(fmt);
                    // Labels are clamped so the first and last stay inside the plot.
                    var w = g.MeasureString(s, font); g.DrawString(s, font, soft, Math.Min(W - R - w.Width, Math.Max(L, X(t) - w.Width / 2)), H - B + 6);
                }
                using (var red = new SolidBrush(Color.FromArgb(50, Red)))
                    foreach (var f in outs) {
                        if (f.End < beg || f.Start > end) continue;
                        // Very short outages still get a 2-pixel band.
                        var x1 = X(f.Start); var x2 = Math.Max(x1 + 2, X(f.End));
                        g.FillRectangle(red, x1, T, x2 - x1, H - T - B);
                    }
                for (int which = 0; which < 4; which++) {
                    var pts = new List<PointF>(); var fail = new List<float>();
                    float lastX = -9; short lastV = -2;
                    for (int i = k; i < ticks.Count && ticks[i].At <= end; i++) {
                        var t = ticks[i];
                        var v = which == 0 ? t.Router : which == 1 ? t.Isp : which == 2 ? t.Net : t.Dns;
                        // Unmeasured values are skipped; -1 values become markers instead of line
                        // points.
                        if (v == -2) continue;
                        float x = X(t.At);
                        if (v == -1) { fail.Add(x); continue; }
                        // A gap tick ends the current polyline, so no line is drawn across the
                        // missing time.
                        if (t.Gap && pts.Count > 1) { using (var p = new Pen(Line[which], 1.4f)) g.DrawLines(p, pts.ToArray()); pts.Clear(); }
                        // Points less than one pixel apart merge into one, keeping the highest
                        // value so spikes survive at wide spans.
                        if (x - lastX < 1 && pts.Count > 0) {
                            if (v > lastV) { lastV = v; pts[pts.Count - 1] = new PointF(pts[pts.Count - 1].X, Y(v)); }
                        } else { pts.Add(new PointF(x, Y(v))); lastX = x; lastV = v; }
                    }
                    if (pts.Count > 1) using (var p = new Pen(Line[which], which == 2 ? 2f : 1.4f)) g.DrawLines(p, pts.ToArray());
                    using (var br = new SolidBrush(Line[which]))
                        foreach (var f in fail.Distinct()) g.FillRectangle(br, f - 1, H - B - 6 - which * 4, 3, 3);
                }
            }
        }

        /// <summary>
        /// Exports the whole in-memory history, unlike the daily log files.
        /// </summary>
        void SaveCsv() {
            using (var dlg = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "回線の記録_" + DateTime.Now.ToString("yyyy-MM-dd_HHmm") + ".csv", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) }) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try { File.WriteAllText(dlg.FileName, Logic.Csv(ticks), new UTF8Encoding(true)); sub.Text = "保存しました: " + dlg.FileName; }
                catch (Exception ex) { sub.Text = "⚠ 保存できませんでした（" + ex.Message + "）"; }
            }
        }

        [STAThread]
        static int Main(string[] args) {
            // Set before any window is created; failure, for example on systems without this call,
            // is ignored.
            try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The self-test path skips the mutex and the form.
            if (args.Length >= 2 && args[0] == "--selftest") return SelfTest.Run(args);
            bool fresh;
            // A second start finds the mutex already owned and exits at once.
            using (new Mutex(true, "RenriNixWatch", out fresh)) {
                if (!fresh) return 0;   // 二重に起動しない
                Application.Run(new App(args.Contains("--tray")));
                return 0;
            }
        }
    }
}
