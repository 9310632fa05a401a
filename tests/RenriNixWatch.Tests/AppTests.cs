/*
 * Drives the real App window through its own message loop to check the outage list, report
 * copying, saved settings, the Windows startup entry, and stop and start. Pump runs
 * Application.DoEvents until a condition holds or a timeout passes. Open builds and shows an App
 * and waits for its first ticks. Find walks the control tree to reach controls by text or content.
 * The outage test cuts and mends the router through LabTests.Lab, and several tests read private
 * members by reflection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using RenriNix;
using Xunit;

// 窓の仕事を本物の App で（stubs/netlab の中、Xvfb で）
public class AppTests
{
    /// <summary>
    /// Returns quietly on timeout, so each caller that needs the condition asserts it afterwards;
    /// the 10 ms sleep keeps the loop from spinning while DoEvents lets timers and UI events run.
    /// </summary>
    static void Pump(Func<bool> until, int ms = 40000)
    {
        var sw = Stopwatch.StartNew();
        while (!until() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
    }

    /// <summary>
    /// Shows the window and pumps until at least `ticks` measurements are recorded, failing the
    /// test if that takes longer than the Pump timeout.
    /// </summary>
    static App Open(int ticks = 1)
    {
        var a = new App(false);
        a.Show();
        Pump(() => a.ticks.Count >= ticks);
        Assert.True(a.ticks.Count >= ticks);
        return a;
    }

    static T Find<T>(Control c, Func<T, bool> f) where T : Control
    {
        foreach (Control x in c.Controls)
            if (x is T t && f(t) || (t = Find(x, f)) != null) return t;
        return null;
    }

    /// <summary>
    /// Text must match exactly, including any emoji prefix on the label.
    /// </summary>
    static T Find<T>(Control c, string text) where T : Control => Find<T>(c, x => x.Text == text);

    [Fact]
    public void OutageListShowsTheOutageAsItStands()
    {
        var a = Open();
        // Filled only while the latest tick reports a failure location, so the header shown during
        // the cut can be checked after the router is mended.
        string cutHead = "";
        LabTests.Lab("cut router");
        try
        {
            int n = a.ticks.Count;
            // Waits five more ticks with the router cut, copying the header on each pass in which
            // the outage is visible.
            Pump(() => { if (Logic.Where(a.ticks.Last()) != null) cutHead = a.head.Text; return a.ticks.Count >= n + 5; });
        }
        finally { LabTests.Lab("mend router"); }
        // Waits until the latest tick is clear again, so the outage is closed before the list is
        // checked.
        Pump(() => Logic.Where(a.ticks.Last()) == null);
        Application.DoEvents();
        Assert.Contains("切れています", cutHead);
        Assert.Contains("つながっています", a.head.Text);
        Assert.Single(a.outs);
        Assert.Equal(1, a.lv.Items.Count);
        // Column 2 holds the location and column 1 the duration formatted by Dur.
        Assert.Equal(new[] { Logic.HOME, Logic.Dur(a.outs[0].Seconds) }, new[] { a.lv.Items[0].SubItems[2].Text, a.lv.Items[0].SubItems[1].Text });
        // 2回クリックで前後5分、別の幅から10分に戻せば今の10分
        var focus = typeof(App).GetField("focusAt", BindingFlags.Instance | BindingFlags.NonPublic);
        // The range box is the combo that offers the "10分" item.
        var span = Find<ComboBox>(a, x => x.Items.Contains("10分"));
        a.lv.Items[0].Selected = true;
        // OnDoubleClick is protected, so it is invoked by reflection on the selected row; this
        // should select range index 0 and set focusAt to the outage start.
        typeof(Control).GetMethod("OnDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(a.lv, new object[] { EventArgs.Empty });
        Assert.Equal(new object[] { 0, a.outs[0].Start }, new[] { span.SelectedIndex, focus.GetValue(a) });
        // Moving away from index 0 and back clears the focus, so the range shows the latest 10
        // minutes again.
        span.SelectedIndex = 1; span.SelectedIndex = 0;
        Assert.Null(focus.GetValue(a));
        a.Close();
    }

    [Fact]
    public void CopyPutsTheReportOnTheClipboard()
    {
        // Waits for two ticks so the report has data to show.
        var a = Open(2);
        Find<Button>(a, "📋 報告文をコピー").PerformClick();
        var text = Clipboard.GetText();
        Assert.Equal(a.ReportText(), text);
        Assert.StartsWith("【インターネットの途切れの記録】", text);
        Assert.Contains("インターネット 203.0.113.1", text);
        // The status line confirms the copy.
        Assert.StartsWith("報告文をコピーしました", a.sub.Text);
        a.Close();
    }

    [Fact]
    public void SettingsAreKept()
    {
        // Deleted in finally, so later runs start without saved settings.
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenriNixWatch", "settings.txt");
        try
        {
            // Disposing the App leaves the file holding "5,1", which matches the 5-second choice
            // and the checked sound box; a second App reads both back.
            using (var a = new App(false))
            {
                Find<ComboBox>(a, x => x.Items.Contains("5秒ごと")).SelectedItem = "5秒ごと";
                Find<CheckBox>(a, "🔔 切れたら音").Checked = true;
            }
            Assert.Equal("5,1", File.ReadAllText(file));
            using (var b = new App(false))
            {
                Assert.Equal("5秒ごと", Find<ComboBox>(b, x => x.Items.Contains("5秒ごと")).SelectedItem);
                Assert.True(Find<CheckBox>(b, "🔔 切れたら音").Checked);
            }
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void StartWithWindows()
    {
        const string RUN = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        object was;
        // Keeps any existing Run value so the finally block can restore it.
        using (var k = Registry.CurrentUser.CreateSubKey(RUN)) was = k.GetValue("RenriNixWatch");
        Func<object> value = () => { using (var k = Registry.CurrentUser.OpenSubKey(RUN)) return k.GetValue("RenriNixWatch"); };
        try
        {
            foreach (var on in new[] { true, false })
            {
                using (var a = new App(false)) Find<CheckBox>(a, "Windows の起動時に始める").Checked = on;
                // When on, the Run value is the quoted executable path followed by --tray; when
                // off, the value is absent.
                Assert.Equal(on ? "\"" + Application.ExecutablePath + "\" --tray" : null, value());
                // A fresh App shows the same on/off state.
                using (var b = new App(false)) Assert.Equal(on, Find<CheckBox>(b, "Windows の起動時に始める").Checked);
            }
        }
        finally
        {
            // Restores the earlier value, or removes the entry if there was none.
            using (var k = Registry.CurrentUser.CreateSubKey(RUN)) if (was != null) k.SetValue("RenriNixWatch", was); else k.DeleteValue("RenriNixWatch", false);
        }
    }

    [Fact]
    public void StopAndStart()
    {
        var a = Open();
        Find<Button>(a, "■ 止める").PerformClick();
        Pump(() => false, 3000);   // 測りかけの 1 回は入ってよい
        int n = a.ticks.Count;
        // Six more seconds with no new tick shows that measuring has stopped.
        Pump(() => false, 6000);
        Assert.Equal(n, a.ticks.Count);
        Assert.StartsWith("止めています", a.head.Text);
        Find<Button>(a, "▶ 始める").PerformClick();
        Pump(() => a.ticks.Count > n);
        // The first tick after restarting is marked Gap, which Outages uses to split an outage.
        Assert.True(a.ticks.Count > n && a.ticks[n].Gap);
        a.Close();
    }
}
