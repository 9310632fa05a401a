/*
 * Pure checks of Logic: where a failure sits, outage grouping, statistics, hourly loss,
 * private-address rules, the report text and CSV. T builds a tick at a second offset from a fixed
 * base with router, ISP, net and DNS times, where -1 is no answer and -2 does not count as no
 * answer. O builds a four-second outage starting at a given hour.
 */
using System;
using System.Linq;
using RenriNix;
using Xunit;

public class LogicTests
{
    static readonly DateTime T0 = new DateTime(2026, 12, 1, 10, 0, 0);
    /// <summary>
    /// DNS defaults to -2, so it plays no part unless given.
    /// </summary>
    static Tick T(int sec, int r, int i, int n, int d = -2, bool gap = false) => new Tick(T0.AddSeconds(sec), r, i, n, d) { Gap = gap };
    static Outage O(int hour, string where = Logic.HOME, int sec = 4) => new Outage { Start = T0.Date.AddHours(hour), End = T0.Date.AddHours(hour).AddSeconds(sec), Where = where };

    [Fact]
    public void WhereAndState()
    {
        // The first stage without an answer decides the location; a DNS-only failure gives DNSW.
        Assert.Equal(Logic.HOME, Logic.Where(T(0, -1, -1, -1)));
        Assert.Equal(Logic.LINE, Logic.Where(T(0, 1, -1, -1)));
        Assert.Equal(Logic.OUTSIDE, Logic.Where(T(0, 1, 2, -1)));
        Assert.Equal(Logic.DNSW, Logic.Where(T(0, 1, 2, 10, -1)));
        Assert.Null(Logic.Where(T(0, 1, 2, 10, 3)));
        Assert.Equal(Logic.OUTSIDE, Logic.Where(T(0, -2, -2, -1)));   // -2 は応答なしではない
        // With net at -2 there is no location, even though router and ISP are -1.
        Assert.Null(Logic.Where(T(0, -1, -1, -2, -2)));
        Assert.Equal("つながっています", Logic.State(T(0, 1, 2, 10)));
        Assert.Equal("名前を引けません（DNS）", Logic.State(T(0, 1, 2, 10, -1)));
        Assert.Equal("切れています：" + Logic.LINE, Logic.State(T(0, 1, -1, -1)));
    }

    [Fact]
    public void Outages()
    {
        var ticks = new[] { T(0, 1, 2, 3), T(2, -1, -1, -1), T(4, 1, 2, 3),                       // 1 回だけは残さない
            T(6, 1, -1, -1), T(8, -1, -1, -1), T(10, -1, -1, -1), T(12, 1, 2, 3),                 // 票の多い方
            T(14, 1, 2, -1), T(16, 1, -1, -1), T(18, 1, 2, -1, gap: true), T(20, 1, 2, -1) };       // 同票は手元に近い方、Gap で切る
        // Worked trace: the lone failure at 2 s is dropped; 6, 8 and 10 s vote LINE, HOME, HOME,
        // so HOME wins with 3 ticks and ends at the good tick at 12 s; 14 s (OUTSIDE) and 16 s
        // (LINE) tie, so LINE, nearer home, wins, and the Gap tick at 18 s ends it there; 18 and
        // 20 s form a 2-tick OUTSIDE outage.
        var o = Logic.Outages(ticks, 2, 2);
        Assert.Equal(3, o.Count);
        Assert.Equal((T0.AddSeconds(6), T0.AddSeconds(12), 3, Logic.HOME), (o[0].Start, o[0].End, o[0].Ticks, o[0].Where));
        Assert.Equal((T0.AddSeconds(14), T0.AddSeconds(18), Logic.LINE), (o[1].Start, o[1].End, o[1].Where));
        Assert.Equal((T0.AddSeconds(18), 2, Logic.OUTSIDE), (o[2].Start, o[2].Ticks, o[2].Where));
    }

    [Fact]
    public void StatsAndHours()
    {
        // Trace: -2 is skipped, giving 5 sent and 1 lost (20%); the average of 10, 20, 30 and 50
        // is 27.5; jitter is the mean of 10 (10→20) and 20 (30→50), because the -1 restarts the
        // chain.
        var s = Logic.Stats(new short[] { 10, -2, 20, -1, 30, 50 });
        Assert.Equal((5, 1, 20.0, 27.5, 50.0, 15.0), (s.Sent, s.Lost, s.LossPct, s.Avg, s.P95, s.Jitter));   // ゆれは応答なしの後からやり直す
        // For 1..20 the 95th percentile comes out at 19.
        Assert.Equal(19, Logic.Stats(Enumerable.Range(1, 20).Select(v => (short)v)).P95);
        // Hour 10 counts net replies 3 and -1, giving 50%; the hour 11 tick is -2, so its count is
        // 0.
        var pct = Logic.HourLoss(new[] { T(0, 1, 2, 3), T(2, 1, 2, -1), T(3600, 1, 2, -2) }, out var count);
        Assert.Equal((50.0, 2, 0), (pct[10], count[10], count[11]));
        Assert.Equal("", Logic.HourPattern(new[] { O(8), O(9) }));
        // Three of four outages fall in the 6–10 window; two outages, or four spread evenly, yield
        // "".
        Assert.Equal("6〜10時に多い（4 回のうち 3 回）", Logic.HourPattern(new[] { O(8), O(8), O(9), O(20) }));
        Assert.Equal("", Logic.HourPattern(new[] { O(0), O(6), O(12), O(18) }));
        // Durations are rounded to whole seconds (59.6 becomes "1分"), and seconds are dropped once
        // hours appear (3725 becomes "1時間2分").
        Assert.Equal(new[] { "59秒", "1分", "2分5秒", "1時間2分" }, new[] { 59.4, 59.6, 125, 3725 }.Select(Logic.Dur));
    }

    [Fact]
    public void PrivateAndIsp()
    {
        // Empty and unparseable strings count as private, along with private, loopback,
        // link-local, shared and IPv6 local ranges.
        foreach (var ip in new[] { "", "x", "10.1.2.3", "127.0.0.1", "192.168.77.1", "172.16.0.1", "169.254.1.1", "100.64.0.1", "fe80::1", "fd00::1", "::1" })
            Assert.True(Logic.IsPrivate(ip), ip);
        foreach (var ip in new[] { "172.32.0.1", "100.128.0.1", "198.51.100.1", "2001:db8::1" })
            Assert.False(Logic.IsPrivate(ip), ip);
        Assert.Equal("198.51.100.1", Logic.PickIsp(new[] { "192.168.77.1", "", "10.0.0.1", "198.51.100.1" }));
        Assert.Equal("10.0.0.1", Logic.PickIsp(new[] { "192.168.77.1", "", "10.0.0.1" }));
        // A single-entry list yields an empty string.
        Assert.Equal("", Logic.PickIsp(new[] { "198.51.100.9" }));
    }

    [Fact]
    public void ReportAndConclusion()
    {
        var names = new[] { "ルーター 192.168.77.1", "", "インターネット 203.0.113.1", "DNS" };
        Assert.Equal("まだ記録がありません。", Logic.Report(new Tick[0], new Outage[0], names, 2, ""));
        // Trace: a HOME outage from 2 to 8 s (6 s) and a LINE outage from 10 to 14 s (4 s) total
        // 10 s; the router misses 3 of 8 ticks (37.5%), and the net misses 5 of 8 (62.5%).
        var ticks = new[] { T(0, 1, 2, 10), T(2, -1, -1, -1), T(4, -1, -1, -1), T(6, -1, -1, -1), T(8, 1, 2, 10),
            T(10, 1, -1, -1), T(12, 1, -1, -1), T(14, 1, 2, 10) };
        var rep = Logic.Report(ticks, Logic.Outages(ticks, 2, 2), names, 2, "光");
        Assert.StartsWith("【インターネットの途切れの記録】", rep);
        foreach (var line in new[] { "記録した期間: 2026/12/01 10:00 〜 2026/12/01 10:00（14秒、2秒ごとに確認）", "回線: 光", "途切れ: 2 回、合計 10秒",
            "切れた場所: 家の中（ルーター・Wi-Fi） 1回、回線（プロバイダー） 1回", "・ルーター 192.168.77.1: 37.5%（3/8）・平均 1ms・ゆれ 0ms",
            "・インターネット 203.0.113.1: 62.5%（5/8）・平均 10ms・ゆれ 0ms" })
            Assert.Contains(line, rep);
        // The DNS name appears in no per-target line, and the empty ISP name adds no line.
        Assert.DoesNotContain("・DNS", rep);
        // Outages are listed in start order.
        Assert.True(rep.IndexOf("10:00:02 から 6秒\u3000家の中") < rep.IndexOf("10:00:10 から 4秒\u3000回線"));
        Assert.EndsWith(Logic.Conclusion(new[] { O(1) }, ticks), rep);

        // Only the first of ten ticks misses net, which is 10% loss without any outage; dropping
        // it leaves a clean record.
        var ok = Enumerable.Range(0, 10).Select(i => T(i, 1, 2, i == 0 ? -1 : 10)).ToArray();
        Assert.Equal("記録した間、途切れはありませんでした。", Logic.Conclusion(new Outage[0], ok.Skip(1).ToArray()));
        Assert.StartsWith("長い途切れはありませんが、応答なしが 10.0% あり", Logic.Conclusion(new Outage[0], ok));
        // With both HOME and LINE outages, the longer total decides: HOME at 4 s beats LINE at 2
        // s, and the reverse in the next case gives LINE.
        Assert.StartsWith("家のルーターまでの間で", Logic.Conclusion(new[] { O(1), O(2, Logic.LINE, 2) }, ok));
        Assert.StartsWith("家のルーターまでは届いていて、その先の回線", Logic.Conclusion(new[] { O(1, Logic.HOME, 2), O(2, Logic.LINE) }, ok));
        Assert.StartsWith("家のルーターとプロバイダーの入り口までは", Logic.Conclusion(new[] { O(1, Logic.OUTSIDE) }, ok));
        Assert.StartsWith("つながってはいますが、名前を引く", Logic.Conclusion(new[] { O(1, Logic.DNSW) }, ok));
    }

    [Fact]
    public void Csv()
    {
        // Lines end in CRLF; -1 prints as no answer, -2 leaves the cell empty, and the last column
        // is OK or the location.
        Assert.Equal("日時,ルーター(ms),プロバイダー(ms),インターネット(ms),DNS(ms),状態\r\n"
            + "2026-12-01 10:00:00,1,応答なし,10,,OK\r\n"
            + "2026-12-01 10:00:02,応答なし,応答なし,応答なし,3,家の中（ルーター・Wi-Fi）\r\n",
            Logic.Csv(new[] { T(0, 1, -1, 10), T(2, -1, -1, -1, 3) }));
    }
}
