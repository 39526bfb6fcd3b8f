/*
 * Holds the monitor's user preferences (rate units, overlay and taskbar display, data-cap warning,
 * billing cycle, adapter choice, plot colors) as JSON-serializable properties, stores them in
 * settings.json under the roaming application-data folder, and derives the current billing-cycle
 * window. Load falls back to a fresh default instance when the file is missing, deserializes to
 * null or throws; Save writes a temp file and then swaps it in. The two cycle methods do their
 * arithmetic on local calendar dates and return UTC, so a cycle begins and ends at local midnight.
 * ApplyCulture turns Language into the process-wide default culture, with German as the fallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HighspeedMonitor
{
    public sealed class AppSettings
    {
        public string  Language           { get; set; } = "de";
        public string  AuthorName         { get; set; } = "";
        public RateUnit OverlayUnit       { get; set; } = RateUnit.Mbitps;
        public TrafficUnit TrafficDisplayUnit { get; set; }
        public int     XDaysWindow        { get; set; } = 7;
        /// <summary>Fenster des Echtzeit-Plots in Minuten.</summary>
        public int     PlotMinutes        { get; set; } = 1;
        public bool    AggregateAdapters  { get; set; } = false;
        public bool    ShowTaskbarRates   { get; set; } = true;
        public bool    AutoStart          { get; set; } = true;
        public bool    AutostartInitialized { get; set; } = false;
        public bool    HideOnFullscreen   { get; set; } = true;
        public bool    ShowOverlayRates   { get; set; } = true;
        public bool    ShowOverlayUsage   { get; set; } = true;
        public int     TaskbarOverlayOffsetChars { get; set; } = 0;
        public TaskbarArrowStyle TaskbarArrowStyle { get; set; }
        public OverlayCorner OverlayPosition { get; set; }
        public bool    OverlayUseCustomPos { get; set; } = false;
        /// <summary>
        /// NaN marks "no custom position stored"; the serializer option
        /// AllowNamedFloatingPointLiterals is what lets NaN be written to and read back from JSON.
        /// </summary>
        public double  OverlayCustomLeft   { get; set; } = double.NaN;
        public double  OverlayCustomTop    { get; set; } = double.NaN;
        public bool    MonitorCappedPlan   { get; set; } = false;
        public double  MonthlyCapGB        { get; set; }
        public int     WarnPercent         { get; set; } = 80;
        public BillingCycleMode BillingCycleMode { get; set; }
        public int     BillingCycleDay    { get; set; } = 1;
        public int     BillingCycleLengthDays { get; set; } = 30;
        public DateTime? BillingCycleAnchorDate { get; set; }
        public DateTime? LastManualResetUtc { get; set; }
        public string? SelectedAdapterId   { get; set; }
        public List<KnownAdapter> KnownAdapters { get; set; } = new();

        // --- Statistics view plot colors (CSS named colors or #RRGGBB/#AARRGGBB) ---
        public string? StatsPlotBackground { get; set; }
        public string? StatsDownLineColor  { get; set; }
        public string? StatsUpLineColor    { get; set; }

        /// <summary>Start of the current billing cycle in UTC.</summary>
        public DateTime GetCurrentCycleStartUtc(DateTime nowUtc)
        {
            // Taking the local Date drops the time of day, so every boundary computed below is a
            // local midnight.
            var localNow = nowUtc.ToLocalTime().Date;
            DateTime localStart;

            if (BillingCycleMode == BillingCycleMode.EveryNDays)
            {
                int length = Math.Clamp(BillingCycleLengthDays, 1, 365);
                DateTime anchor = (BillingCycleAnchorDate ?? localNow).Date;
                // An anchor in the future has no elapsed cycles yet, so the cycle is treated as
                // starting today.
                if (anchor > localNow) localStart = localNow;
                else
                {
                    // Example: anchor Jan 1, length 30, today Feb 5 gives days 35 and cycles 1, so
                    // the start is Jan 31.
                    int days      = (int)(localNow - anchor).TotalDays;
                    int cycles    = days / length;
                    localStart    = anchor.AddDays(cycles * length);
                }
            }
            else
            {
                // Clamping to 28 guarantees the day exists in every month, including February.
                int day   = Math.Clamp(BillingCycleDay, 1, 28);
                var cand  = new DateTime(localNow.Year, localNow.Month, day);
                // Example: cycle day 15 and today the 10th gives a candidate later in this month,
                // so the start falls back to the 15th of the previous month.
                localStart = cand <= localNow ? cand : cand.AddMonths(-1);
            }

            DateTime start = DateTime.SpecifyKind(localStart, DateTimeKind.Local).ToUniversalTime();
            // Manual reset takes precedence for the current open cycle only.
            if (LastManualResetUtc.HasValue
                && LastManualResetUtc.Value > start
                && LastManualResetUtc.Value <= nowUtc)
                start = LastManualResetUtc.Value;

            // A manual reset can only move the start later, and is ignored once a new cycle begins
            // after it or if it lies in the future.
            return start;
        }

        public DateTime GetCurrentCycleEndUtc(DateTime nowUtc)
        {
            var localNow = nowUtc.ToLocalTime().Date;
            DateTime localEnd;

            if (BillingCycleMode == BillingCycleMode.EveryNDays)
            {
                int length = Math.Clamp(BillingCycleLengthDays, 1, 365);
                DateTime anchor = (BillingCycleAnchorDate ?? localNow).Date;
                // With a future anchor the start method returns today, so the window runs from
                // today to the anchor.
                if (anchor > localNow) localEnd = anchor;
                else
                {
                    int days   = (int)(localNow - anchor).TotalDays;
                    int cycles = days / length;
                    // Same example as the start: anchor Jan 1, length 30, today Feb 5 gives Jan 1
                    // plus 60 days, i.e. Mar 2.
                    localEnd   = anchor.AddDays((cycles + 1) * length);
                }
            }
            else
            {
                int day  = Math.Clamp(BillingCycleDay, 1, 28);
                var cand = new DateTime(localNow.Year, localNow.Month, day);
                // On the cycle day itself the candidate counts as the start, so the end is one
                // month later.
                localEnd = cand <= localNow ? cand.AddMonths(1) : cand;
            }

            return DateTime.SpecifyKind(localEnd, DateTimeKind.Local).ToUniversalTime();
        }

        // ---- Persistenz ----------------------------------------------------
        static readonly JsonSerializerOptions JsonOpts = new()
        {
            WriteIndented           = true,
            PropertyNameCaseInsensitive = true,
            NumberHandling          = JsonNumberHandling.AllowNamedFloatingPointLiterals
        };

        /// <summary>
        /// Recomputed on each access, so Save and Load always resolve the same folder.
        /// </summary>
        public static string Dir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HighspeedMonitor");
        public static string PathFile => Path.Combine(Dir, "settings.json");

        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(PathFile))
                {
                    // Property names match case-insensitively; properties absent from the JSON
                    // keep their initializer defaults.
                    var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(PathFile), JsonOpts);
                    if (loaded != null) return loaded;
                }
            }
            catch (Exception ex)
            {
                // Any read or parse error is logged and swallowed, and defaults are returned
                // instead.
                Serilog.Log.Warning(ex, "Settings.Load fehlgeschlagen – Standardwerte werden verwendet");
            }
            return new AppSettings();
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                string json   = JsonSerializer.Serialize(this, JsonOpts);
                // Writing to a temp file first means a failed write leaves the existing
                // settings.json untouched.
                string tmp    = PathFile + ".tmp";
                File.WriteAllText(tmp, json);
                if (File.Exists(PathFile))
                    File.Replace(tmp, PathFile, null);
                else
                    File.Move(tmp, PathFile);
            }
            catch (Exception ex)
            {
                // Failures are only logged; callers get no indication that the settings were not
                // stored.
                Serilog.Log.Error(ex, "Settings.Save fehlgeschlagen");
            }
        }

        public void ApplyCulture()
        {
            try
            {
                // An unknown culture name throws, which the catch below turns into the German
                // fallback.
                var ci = new CultureInfo((Language ?? "de").Trim());
                CultureInfo.DefaultThreadCurrentCulture   = ci;
                CultureInfo.DefaultThreadCurrentUICulture = ci;
            }
            catch
            {
                var ci = new CultureInfo("de");
                CultureInfo.DefaultThreadCurrentCulture   = ci;
                CultureInfo.DefaultThreadCurrentUICulture = ci;
            }
        }
    }
}
