/*
 * Runs the network lab script and checks the probes against it. Lab climbs parent folders from the
 * test binary until it finds stubs/netlab, runs it with the given arguments and asserts exit code
 * 0; AppTests calls it as well. Test parallelization is off for the whole assembly because each
 * cut changes network state shared by every test. SelfTest runs the Logic assembly's built-in self
 * test under mono, and ProbeSeesEachCut checks that each cut shows up at the right place.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using RenriNix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// stubs/netlab の中で動かす（README のテストの命令）
public class LabTests
{
    public static void Lab(string args)
    {
        // Trimming the trailing '/' makes GetDirectoryName step up one folder on each pass.
        var d = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "stubs/netlab"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
        var p = Process.Start(new ProcessStartInfo(Path.Combine(d, "stubs/netlab"), args) { UseShellExecute = false });
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    [Fact]
    public void SelfTest()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        // Output is read to the end before WaitForExit, so a full pipe cannot block the child; it
        // becomes the failure message.
        var p = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Logic).Assembly.Location + "\" --selftest " + dir) { UseShellExecute = false, RedirectStandardOutput = true });
        var o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, o);
    }

    [Fact]
    public void ProbeSeesEachCut()
    {
        // Router comes from the detected gateway, and the ISP hop is fixed to the lab's address.
        var tg = new Targets { Router = Probe.Gateway(), Isp = "198.51.100.1" };
        var t = Probe.Once(tg, true);
        // With nothing cut, all four probe times must be non-negative.
        Assert.True(t.Router >= 0 && t.Isp >= 0 && t.Net >= 0 && t.Dns >= 0, tg.Router + " " + tg.Net);
        // Each cut must move Where to the matching location: router to HOME, line to LINE, net to
        // OUTSIDE.
        foreach (var (cut, where) in new[] { ("router", Logic.HOME), ("line", Logic.LINE), ("net", Logic.OUTSIDE) })
        {
            Lab("cut " + cut);
            try { Assert.Equal(where, Logic.Where(Probe.Once(tg, false))); }
            finally { Lab("mend " + cut); }
        }
        Assert.True(Probe.Dns() >= 0);
        Lab("cut dns");
        try { Assert.Equal(-1, Probe.Dns()); }
        finally { Lab("mend dns"); }

        // Tcp must answer while something listens on loopback port 443 and return -1 once the
        // listener stops.
        var l = new TcpListener(IPAddress.Loopback, 443);
        l.Start();
        try { Assert.True(Probe.Tcp("127.0.0.1") >= 0); }
        finally { l.Stop(); }
        Assert.Equal(-1, Probe.Tcp("127.0.0.1"));
    }
}
