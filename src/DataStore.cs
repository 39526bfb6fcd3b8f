using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace HighspeedMonitor;

/// <summary>
/// SQLite store of the per-minute traffic: one row per adapter and minute
/// (the traffic of the minute that ends at its timestamp, UTC in Unix milliseconds).
/// All windows are computed from the nowUtc given, local days from the local time zone.
/// </summary>
public sealed class DataStore : IDisposable
{
    private const double GiB = 1024.0 * 1024.0 * 1024.0;
    private readonly SqliteConnection _conn;

    public DataStore(string connString)
    {
        _conn = new SqliteConnection(connString);
        _conn.Open();
        Execute("CREATE TABLE IF NOT EXISTS samples (ts INTEGER NOT NULL, adapter_id TEXT NOT NULL, rx INTEGER NOT NULL, tx INTEGER NOT NULL);" +
                "CREATE INDEX IF NOT EXISTS ix_samples_adapter_ts ON samples (adapter_id, ts);");
    }

    private static long ToMs(DateTime utc) => (utc.Ticks - DateTime.UnixEpoch.Ticks) / TimeSpan.TicksPerMillisecond;
    private static DateTime FromMs(long ms) => DateTime.UnixEpoch.AddMilliseconds(ms);

    // UTC instant of local midnight of the given local date
    private static DateTime LocalMidnightUtc(DateTime localDate) =>
        DateTime.SpecifyKind(localDate.Date, DateTimeKind.Local).ToUniversalTime();

    private SqliteCommand Command(string sql, params (string name, object value)[] args)
    {
        var cmd = _conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
        return cmd;
    }

    private int Execute(string sql, params (string name, object value)[] args)
    {
        using var cmd = Command(sql, args);
        return cmd.ExecuteNonQuery();
    }

    // "adapter_id IN (@id0, @id1, …)" with its parameters
    private static (string sql, (string, object)[] args) InClause(IEnumerable<string> ids)
    {
        var list = ids.Distinct().ToList();
        var names = list.Select((_, i) => "@id" + i).ToList();
        return ("adapter_id IN (" + string.Join(", ", names) + ")",
                list.Select((id, i) => (names[i], (object)id)).ToArray());
    }

    public void InsertSample(DateTime utc, string adapterId, long rxBytes, long txBytes) =>
        Execute("INSERT INTO samples (ts, adapter_id, rx, tx) VALUES (@ts, @a, @rx, @tx)",
                ("@ts", ToMs(utc)), ("@a", adapterId), ("@rx", rxBytes), ("@tx", txBytes));

    public double GetUsageGiBBetween(IEnumerable<string> adapterIds, DateTime fromUtc, DateTime toUtc)
    {
        var (inSql, args) = InClause(adapterIds);
        if (args.Length == 0) return 0;
        using var cmd = Command($"SELECT COALESCE(SUM(rx + tx), 0) FROM samples WHERE {inSql} AND ts >= @from AND ts <= @to",
                                args.Append(("@from", ToMs(fromUtc))).Append(("@to", ToMs(toUtc))).ToArray());
        return Convert.ToInt64(cmd.ExecuteScalar()) / GiB;
    }

    /// <summary>Today, the last 7 and 30 local days (today included) and yesterday, in GiB.</summary>
    public (double day, double last7, double last30, double yesterday) GetUsageGiB(string adapterId, DateTime nowUtc)
    {
        var today = nowUtc.ToLocalTime().Date;
        var ids = new[] { adapterId };
        var todayUtc = LocalMidnightUtc(today);
        return (GetUsageGiBBetween(ids, todayUtc, nowUtc),
                GetUsageGiBBetween(ids, LocalMidnightUtc(today.AddDays(-6)), nowUtc),
                GetUsageGiBBetween(ids, LocalMidnightUtc(today.AddDays(-29)), nowUtc),
                GetUsageGiBBetween(ids, LocalMidnightUtc(today.AddDays(-1)), todayUtc.AddMilliseconds(-1)));
    }

    /// <summary>Max and average rates of today's rows in bit/s (a row holds one minute).</summary>
    public (double maxRxBps, double maxTxBps, double avgRxBps, double avgTxBps, int samples) GetTodayRateStats(string adapterId, DateTime nowUtc)
    {
        const double toBps = 8.0 / 60.0;
        using var cmd = Command("SELECT COALESCE(MAX(rx), 0), COALESCE(MAX(tx), 0), COALESCE(AVG(rx), 0), COALESCE(AVG(tx), 0), COUNT(*) " +
                                "FROM samples WHERE adapter_id = @a AND ts >= @from AND ts <= @to",
                                ("@a", adapterId), ("@from", ToMs(LocalMidnightUtc(nowUtc.ToLocalTime()))), ("@to", ToMs(nowUtc)));
        using var r = cmd.ExecuteReader();
        r.Read();
        return (r.GetInt64(0) * toBps, r.GetInt64(1) * toBps, r.GetDouble(2) * toBps, r.GetDouble(3) * toBps, r.GetInt32(4));
    }

    /// <summary>Bytes per local day with data, summed over the adapters, ordered by day.</summary>
    public List<(DateTime Day, long Down, long Up)> GetDailyTotals(IEnumerable<string> adapterIds, DateTime fromLocalDate, DateTime toLocalDateExclusive)
    {
        var result = new List<(DateTime Day, long Down, long Up)>();
        var (inSql, args) = InClause(adapterIds);
        if (args.Length == 0) return result;
        using var cmd = Command($"SELECT ts, rx, tx FROM samples WHERE {inSql} AND ts >= @from AND ts < @to",
                                args.Append(("@from", ToMs(LocalMidnightUtc(fromLocalDate))))
                                    .Append(("@to", ToMs(LocalMidnightUtc(toLocalDateExclusive)))).ToArray());
        var days = new SortedDictionary<DateTime, (long Down, long Up)>();
        using (var r = cmd.ExecuteReader())
            while (r.Read())
            {
                var day = FromMs(r.GetInt64(0)).ToLocalTime().Date;
                days.TryGetValue(day, out var sum);
                days[day] = (sum.Down + r.GetInt64(1), sum.Up + r.GetInt64(2));
            }
        foreach (var (day, sum) in days) result.Add((day, sum.Down, sum.Up));
        return result;
    }

    /// <summary>Merges rows older than hourlyAfterDays into one per adapter and local hour, rows older
    /// than dailyAfterDays into one per adapter and local day. Returns the number of rows removed.</summary>
    public long CompactOldSamples(DateTime nowUtc, int hourlyAfterDays, int dailyAfterDays)
    {
        long dailyCut = ToMs(nowUtc.AddDays(-dailyAfterDays));
        long hourlyCut = ToMs(nowUtc.AddDays(-hourlyAfterDays));
        return InTransaction(() => Merge(long.MinValue, dailyCut, t => t.Date)
                                 + Merge(dailyCut, hourlyCut, t => t.Date.AddHours(t.Hour)));
    }

    private T InTransaction<T>(Func<T> work)
    {
        Execute("BEGIN");
        try
        {
            var result = work();
            Execute("COMMIT");
            return result;
        }
        catch
        {
            Execute("ROLLBACK");
            throw;
        }
    }

    // Merges the rows with from <= ts < to that share adapter and bucket into one row at the group's last
    // timestamp. A bucket (local day or hour) is one unbroken span of time, so its rows are those between its first and last.
    private long Merge(long fromMs, long toMs, Func<DateTime, DateTime> bucket)
    {
        if (toMs <= fromMs) return 0;
        var rows = new List<(long ts, string adapter, long rx, long tx)>();
        using (var cmd = Command("SELECT ts, adapter_id, rx, tx FROM samples WHERE ts >= @from AND ts < @to",
                                 ("@from", fromMs), ("@to", toMs)))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) rows.Add((r.GetInt64(0), r.GetString(1), r.GetInt64(2), r.GetInt64(3)));

        long removed = 0;
        foreach (var g in rows.GroupBy(x => (x.adapter, bucket(FromMs(x.ts).ToLocalTime()))).Where(g => g.Count() > 1))
        {
            long first = g.Min(x => x.ts), last = g.Max(x => x.ts);
            Execute("DELETE FROM samples WHERE adapter_id = @a AND ts >= @first AND ts <= @last",
                    ("@a", g.Key.adapter), ("@first", first), ("@last", last));
            InsertSample(FromMs(last), g.Key.adapter, g.Sum(x => x.rx), g.Sum(x => x.tx));
            removed += g.Count() - 1;
        }
        return removed;
    }

    public void Reset() => Execute("DELETE FROM samples");

    /// <summary>Total bytes of the adapter over all its rows.</summary>
    public (long rx, long tx) GetTotalBytes(string adapterId)
    {
        using var cmd = Command("SELECT COALESCE(SUM(rx), 0), COALESCE(SUM(tx), 0) FROM samples WHERE adapter_id = @a", ("@a", adapterId));
        using var r = cmd.ExecuteReader();
        r.Read();
        return (r.GetInt64(0), r.GetInt64(1));
    }

    /// <summary>Consistent copy of the open database at targetPath (replacing a file there).</summary>
    public void BackupTo(string targetPath)
    {
        if (File.Exists(targetPath)) File.Delete(targetPath);
        using (var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = targetPath, Pooling = false }.ToString()))
        {
            target.Open();
            _conn.BackupDatabase(target);
            // a single self-contained file, not in WAL mode
            using var cmd = target.CreateCommand();
            cmd.CommandText = "PRAGMA journal_mode=DELETE;";
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Throws an exception with a readable message unless path is a HighspeedMonitor database.</summary>
    public static void ValidateDatabaseFile(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException($"File not found: {path}", path);
        bool hasSamples;
        try
        {
            using var conn = new SqliteConnection(new SqliteConnectionStringBuilder
            { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'samples'";
            hasSamples = Convert.ToInt64(cmd.ExecuteScalar()) > 0;
        }
        catch (SqliteException ex)
        {
            throw new InvalidDataException($"Not a SQLite database: {path} ({ex.Message})", ex);
        }
        if (!hasSamples) throw new InvalidDataException($"Not a HighspeedMonitor database (no samples table): {path}");
    }

    public List<string> GetDistinctAdapterIds()
    {
        var ids = new List<string>();
        using var cmd = Command("SELECT DISTINCT adapter_id FROM samples ORDER BY adapter_id");
        using var r = cmd.ExecuteReader();
        while (r.Read()) ids.Add(r.GetString(0));
        return ids;
    }

    /// <summary>Moves the rows of the foreign adapter ids to targetId; returns how many.</summary>
    public int RemapAdapterIds(IReadOnlyList<string> foreignIds, string targetId)
    {
        return InTransaction(() => foreignIds.Sum(id =>
            Execute("UPDATE samples SET adapter_id = @t WHERE adapter_id = @f", ("@t", targetId), ("@f", id))));
    }

    public void Dispose() => _conn.Dispose();
}
