using System;
using HighspeedMonitor;
using Xunit;

namespace HighspeedMonitor.Tests;

public class BillingCycleTests
{
    // UTC instant of a local wall-clock time.
    private static DateTime Local(int y, int m, int d, int h = 12) =>
        new DateTime(y, m, d, h, 0, 0, DateTimeKind.Local).ToUniversalTime();

    [Fact]
    public void MonthlyOnDay_StartsOnTheDayOfThisOrTheLastMonth()
    {
        var s = new AppSettings { BillingCycleMode = BillingCycleMode.MonthlyOnDay, BillingCycleDay = 15 };

        var after = Local(2026, 3, 20);
        Assert.Equal(Local(2026, 3, 15, 0), s.GetCurrentCycleStartUtc(after));
        Assert.Equal(Local(2026, 4, 15, 0), s.GetCurrentCycleEndUtc(after));

        var before = Local(2026, 3, 10);
        Assert.Equal(Local(2026, 2, 15, 0), s.GetCurrentCycleStartUtc(before));
        Assert.Equal(Local(2026, 3, 15, 0), s.GetCurrentCycleEndUtc(before));

        s.BillingCycleDay = 31;   // clamped to 28
        Assert.Equal(Local(2026, 3, 28, 0), s.GetCurrentCycleStartUtc(Local(2026, 3, 30)));
        Assert.Equal(Local(2026, 4, 28, 0), s.GetCurrentCycleEndUtc(Local(2026, 3, 30)));
    }

    [Fact]
    public void EveryNDays_CountsWholeCyclesFromThePastAnchor()
    {
        var s = new AppSettings
        {
            BillingCycleMode = BillingCycleMode.EveryNDays,
            BillingCycleLengthDays = 30,
            BillingCycleAnchorDate = new DateTime(2026, 1, 1),
        };
        var now = Local(2026, 3, 5);   // 63 days after the anchor: third cycle
        Assert.Equal(Local(2026, 3, 2, 0), s.GetCurrentCycleStartUtc(now));
        Assert.Equal(Local(2026, 4, 1, 0), s.GetCurrentCycleEndUtc(now));
    }

    [Fact]
    public void EveryNDays_FutureAnchor_RunsFromTodayUntilTheAnchor()
    {
        var s = new AppSettings
        {
            BillingCycleMode = BillingCycleMode.EveryNDays,
            BillingCycleLengthDays = 30,
            BillingCycleAnchorDate = new DateTime(2026, 4, 1),
        };
        var now = Local(2026, 3, 5);
        Assert.Equal(Local(2026, 3, 5, 0), s.GetCurrentCycleStartUtc(now));
        Assert.Equal(Local(2026, 4, 1, 0), s.GetCurrentCycleEndUtc(now));
    }

    [Fact]
    public void ManualReset_MovesTheStartOnlyInsideTheOpenCycle()
    {
        var s = new AppSettings { BillingCycleMode = BillingCycleMode.MonthlyOnDay, BillingCycleDay = 1 };
        var now = Local(2026, 3, 20);

        s.LastManualResetUtc = Local(2026, 3, 10, 8);
        Assert.Equal(Local(2026, 3, 10, 8), s.GetCurrentCycleStartUtc(now));

        s.LastManualResetUtc = Local(2026, 2, 20);
        Assert.Equal(Local(2026, 3, 1, 0), s.GetCurrentCycleStartUtc(now));
    }
}

public class RateFormatterTests
{
    [Fact]
    public void FormatFixed_ConvertsToBitAndByteUnitsAndPads()
    {
        Assert.Equal("1.50 MBit/s", RateFormatter.FormatFixed(1_500_000, RateUnit.Mbitps));
        Assert.Equal("0.19 MB/s", RateFormatter.FormatFixed(1_500_000, RateUnit.MBps));
        Assert.Equal("   1.50 MBit/s", RateFormatter.FormatFixed(1_500_000, RateUnit.Mbitps, 7));
    }

    [Fact]
    public void Auto_SwitchesUpAtOnceButNotStraightBackDown()
    {
        var f = new RateFormatter();
        Assert.Equal("500.00 KBit/s", f.Format(500_000, RateUnit.Auto));
        Assert.Equal("2.00 MBit/s", f.Format(2_000_000, RateUnit.Auto));
        Assert.Equal("0.50 MBit/s", f.Format(500_000, RateUnit.Auto));
    }
}

[Collection("ProgramState")]
public class I18nTests
{
    [Fact]
    public void T_UsesTheLanguageFallsBackToGermanAndReturnsUnknownKeys()
    {
        var saved = ProgramState.Settings;
        try
        {
            ProgramState.Settings = new AppSettings { Language = "en" };
            Assert.Equal("Exit", I18n.T("menu.exit"));

            ProgramState.Settings = new AppSettings { Language = "xx" };
            Assert.Equal("Beenden", I18n.T("menu.exit"));

            Assert.Equal("no.such.key", I18n.T("no.such.key"));
        }
        finally { ProgramState.Settings = saved; }
    }
}
