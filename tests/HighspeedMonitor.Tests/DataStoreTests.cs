using System;
using System.IO;
using System.Linq;
using HighspeedMonitor;
using Microsoft.Data.Sqlite;
using Xunit;

namespace HighspeedMonitor.Tests;

public sealed class DataStoreTests : IDisposable
{
    private const double GiB = 1024.0 * 1024.0 * 1024.0;
    private readonly string _dir = Directory.CreateTempSubdirectory("hsm-tests-").FullName;
    private readonly DataStore _db;

    // Noon of 2026-06-15, local time: every window is computed from it.
    private static readonly DateTime Now = At(0, 12);

    public DataStoreTests() => _db = new DataStore($"Data Source={Path.Combine(_dir, "highspeed.db")};Cache=Shared");

    public void Dispose()
    {
        _db.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    // UTC instant of a local time, days relative to 2026-06-15.
    private static DateTime At(int dayOffset, int hour, int minute = 0) =>
        new DateTime(2026, 6, 15, hour, minute, 0, DateTimeKind.Local).AddDays(dayOffset).ToUniversalTime();

    [Fact]
    public void UsageWindows_FollowLocalDays()
    {
        _db.InsertSample(At(0, 8), "a", 1L << 30, 0);       // today: 1 GiB
        _db.InsertSample(At(-1, 23), "a", 0, 2L << 30);     // yesterday: 2 GiB
        _db.InsertSample(At(-6, 1), "a", 4L << 30, 0);      // 6 days ago: 4 GiB
        _db.InsertSample(At(-7, 23), "a", 8L << 30, 0);     // 7 days ago: 8 GiB
        _db.InsertSample(At(-8, 12), "a", 16L << 30, 0);    // 8 days ago: 16 GiB
        _db.InsertSample(At(0, 9), "other", 32L << 30, 0);

        var (day, last7, last30, yesterday) = _db.GetUsageGiB("a", Now);
        Assert.Equal(1, day);
        Assert.Equal(7, last7);
        Assert.Equal(31, last30);
        Assert.Equal(2, yesterday);
    }

    [Fact]
    public void UsageBetween_SumsTheAdaptersAndIncludesBothEdges()
    {
        _db.InsertSample(At(0, 8), "a", 1L << 30, 0);
        _db.InsertSample(At(0, 10), "b", 0, 1L << 30);
        _db.InsertSample(At(0, 12), "a", 1L << 30, 1L << 30);
        _db.InsertSample(At(0, 13), "a", 1L << 30, 0);
        _db.InsertSample(At(0, 9), "c", 1L << 30, 0);

        Assert.Equal(4, _db.GetUsageGiBBetween(new[] { "a", "b" }, At(0, 8), Now));
        Assert.Equal(1, _db.GetUsageGiBBetween(new[] { "a", "b" }, At(0, 8, 1), At(0, 11)));
        Assert.Equal(0, _db.GetUsageGiBBetween(Array.Empty<string>(), At(0, 0), Now));
    }

    [Fact]
    public void DailyTotals_GroupByLocalDayAndSumTheAdapters()
    {
        _db.InsertSample(At(-2, 0, 30), "a", 100, 10);
        _db.InsertSample(At(-2, 23, 59), "b", 200, 20);
        _db.InsertSample(At(-1, 0, 1), "a", 300, 30);
        _db.InsertSample(At(-1, 5), "c", 999, 999);
        _db.InsertSample(At(0, 1), "a", 400, 40);     // outside: the range ends before today

        var today = Now.ToLocalTime().Date;
        var days = _db.GetDailyTotals(new[] { "a", "b" }, today.AddDays(-3), today);

        Assert.Equal(new[] { (today.AddDays(-2), 300L, 30L), (today.AddDays(-1), 300L, 30L) },
                     days.Select(d => (d.Day, d.Down, d.Up)).ToArray());
    }

    [Fact]
    public void TodayRateStats_AreBitsPerSecondOfTodaysMinutes()
    {
        _db.InsertSample(At(-1, 20), "a", 60_000_000, 60_000_000);   // yesterday: ignored
        _db.InsertSample(At(0, 9), "a", 600_000, 60_000);
        _db.InsertSample(At(0, 10), "a", 1_200_000, 30_000);

        var (maxRx, maxTx, avgRx, avgTx, samples) = _db.GetTodayRateStats("a", Now);
        Assert.Equal(160_000, maxRx);     // 1.2 MB in 60 s = 160 kbit/s
        Assert.Equal(8_000, maxTx);
        Assert.Equal(120_000, avgRx);
        Assert.Equal(6_000, avgTx);
        Assert.Equal(2, samples);
    }

    [Fact]
    public void Compaction_MergesOldRowsKeepsTheSumsAndIsIdempotent()
    {
        for (int m = 0; m < 3; m++) _db.InsertSample(At(-400, 10, m * 10), "a", 10, 1);   // one local day → 1 row
        for (int h = 0; h < 2; h++) _db.InsertSample(At(-400, 14 + h), "a", 10, 1);
        _db.InsertSample(At(-400, 15), "b", 5, 5);                                         // other adapter
        for (int m = 0; m < 4; m++) _db.InsertSample(At(-100, 10, m * 10), "a", 20, 2);   // one hour → 1 row
        _db.InsertSample(At(-100, 11, 5), "a", 20, 2);                                      // next hour
        for (int m = 0; m < 3; m++) _db.InsertSample(At(-10, 10, m), "a", 1, 1);          // recent: kept

        var all = new[] { "a", "b" };
        double before = _db.GetUsageGiBBetween(all, At(-1000, 0), Now);

        Assert.Equal(4 + 3, _db.CompactOldSamples(Now, 90, 365));
        Assert.Equal(0, _db.CompactOldSamples(Now, 90, 365));

        Assert.Equal(before, _db.GetUsageGiBBetween(all, At(-1000, 0), Now));
        var today = Now.ToLocalTime().Date;
        Assert.Equal((50L, 5L), _db.GetDailyTotals(new[] { "a" }, today.AddDays(-400), today.AddDays(-399)).Select(d => (d.Down, d.Up)).Single());
        Assert.Equal(3, _db.GetDailyTotals(new[] { "a" }, today.AddDays(-10), today).Single().Down);
    }

    [Fact]
    public void Reset_DeletesAllSamples()
    {
        _db.InsertSample(At(0, 8), "a", 1, 1);
        _db.Reset();
        Assert.Empty(_db.GetDistinctAdapterIds());
    }

    [Fact]
    public void Backup_HoldsTheDataAndPassesValidationWhileOtherFilesFail()
    {
        _db.InsertSample(At(0, 8), "a", 1L << 30, 0);
        var backup = Path.Combine(_dir, "backup.db");
        File.WriteAllText(backup, "an old file in the way");

        _db.BackupTo(backup);
        DataStore.ValidateDatabaseFile(backup);
        using (var copy = new DataStore($"Data Source={backup};Pooling=False"))
            Assert.Equal(1, copy.GetUsageGiBBetween(new[] { "a" }, At(0, 0), Now));

        var text = Path.Combine(_dir, "notes.txt");
        File.WriteAllText(text, "this is not a database, but long enough to have a header of one");
        Assert.Throws<InvalidDataException>(() => DataStore.ValidateDatabaseFile(text));
        Assert.Throws<FileNotFoundException>(() => DataStore.ValidateDatabaseFile(Path.Combine(_dir, "missing.db")));

        var foreign = Path.Combine(_dir, "foreign.db");
        using (var c = new SqliteConnection($"Data Source={foreign};Pooling=False"))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "CREATE TABLE other (x INTEGER)";
            cmd.ExecuteNonQuery();
        }
        Assert.Throws<InvalidDataException>(() => DataStore.ValidateDatabaseFile(foreign));
    }

    [Fact]
    public void Remap_MovesTheForeignRowsToTheTarget()
    {
        _db.InsertSample(At(0, 8), "old1", 1, 0);
        _db.InsertSample(At(0, 9), "old1", 1, 0);
        _db.InsertSample(At(0, 9), "old2", 1, 0);
        _db.InsertSample(At(0, 9), "mine", 1, 0);

        Assert.Equal(new[] { "mine", "old1", "old2" }, _db.GetDistinctAdapterIds());
        Assert.Equal(3, _db.RemapAdapterIds(new[] { "old1", "old2" }, "mine"));
        Assert.Equal(new[] { "mine" }, _db.GetDistinctAdapterIds());
    }

    [Fact]
    public void TotalBytes_SumAllRowsOfTheAdapter()
    {
        _db.InsertSample(At(-300, 8), "a", 300, 100);
        _db.InsertSample(At(0, 8), "a", 500, 100);
        _db.InsertSample(At(0, 8), "b", 7, 7);
        Assert.Equal((800L, 200L), _db.GetTotalBytes("a"));
    }
}
