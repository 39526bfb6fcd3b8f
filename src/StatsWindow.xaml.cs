/*
 * Backs a live traffic window with two OxyPlot charts (download and upload) plus tiles for the
 * current rate and today's maximum and average download rate, and a text block for usage totals.
 * Callers feed it through PushSample, SeedTodayStats, UpdateUsage and the split and forecast
 * setters, and each entry point checks whether the language setting has changed first. A language
 * change rebuilds both plot models from scratch, then ApplyPlotAppearance reapplies the saved
 * background and line colours. The day counters reset when the calendar date moves past _today.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Navigation;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace HighspeedMonitor;

public partial class StatsWindow : Window
{
    // Tagesstatistik
    private double _maxRxTodayBps, _maxTxTodayBps;
    /// <summary>
    /// Sums and count give the running average as sum divided by count; the Tx values are tracked
    /// but only the Rx ones reach the tiles.
    /// </summary>
    private double _sumRxTodayBps, _sumTxTodayBps;
    private int    _cntToday;
    private DateTime _today = DateTime.Today;

    // Referenzen auf Plot-Achsen/Serien
    private LineSeries _downSeries, _upSeries;
    /// <summary>
    /// Cached handles into the current plot models; RebuildPlotsForLanguage nulls them and
    /// EnsureModels rebinds them, so they never point into a discarded model.
    /// </summary>
    private DateTimeAxis _downTime, _upTime;
    private LinearAxis _downY, _upY;

    // Splittung
    private double _splitDownPct = -1, _splitUpPct = -1;

    // WICHTIG: Sprach-Tracker, damit SeedTodayStats() bei Sprachwechsel sicher neu rendert
    private string _lastLang = (ProgramState.Settings?.Language ?? "de").ToLowerInvariant();

    /// <summary>
    /// ApplyLanguage runs here and again once ContentRendered fires, so the texts and models are
    /// built twice on open.
    /// </summary>
    public StatsWindow()
    {
        InitializeComponent();
        ApplyLanguage();                 // initiale Texte
        ContentRendered += (_, __) => ApplyLanguage(); // spätestens hier neu setzen
    }

    /// <summary>
    /// Triggers a rebuild only when the language differs from the one recorded by the last
    /// ApplyLanguage, so repeated calls with an unchanged setting cost just a string comparison.
    /// </summary>
    private void EnsureLanguageSync()
    {
        var curr = (ProgramState.Settings?.Language ?? "de").ToLowerInvariant();
        if (!string.Equals(curr, _lastLang, StringComparison.Ordinal))
            ApplyLanguage(); // löst einmaligen Rebuild der Plot-MODELLE aus
    }

    public void ApplyLanguage()
    {
        // Recorded first, so an EnsureLanguageSync call made during the rebuild sees no change and
        // does not recurse.
        _lastLang = (ProgramState.Settings?.Language ?? "de").ToLowerInvariant();

        try { Title = "HighspeedMonitor – " + I18n.T("window.liveTraffic"); } catch { }

        ApplyStaticTexts();     // „Aktuell/Maximum/Durchschnitt“ + Fußzeile sofort übersetzen
        RebuildPlotsForLanguage(); // PlotModel + Axis-Titel + Serien im neuen Zustand aufbauen
        Footer.InvalidateVisual();
        CurDownLabel.InvalidateVisual(); CurUpLabel.InvalidateVisual();
        MaxTodayLabel.InvalidateVisual(); AvgTodayLabel.InvalidateVisual();
        UpdateLayout();
        ApplyPlotAppearance();   // the rebuilt models keep the saved colours
    }

    /// <summary>
    /// The new models come with new, empty series, so all plotted history is dropped on every
    /// language change; the day statistics in the fields survive.
    /// </summary>
    private void RebuildPlotsForLanguage()
    {
        // Modelle verwerfen …
        DownPlot.Model = null;
        UpPlot.Model = null;
        _downSeries = _upSeries = null;
        _downTime = _upTime = null;
        _downY = _upY = null;

        // … und sofort neu mit der aktuellen Sprache aufbauen
        EnsureModels();

        if (DownPlot?.Model != null)
        {
            DownPlot.Model.Title = I18n.T("stats.plot.down");
            DownPlot.Model.InvalidatePlot(false);
        }
        if (UpPlot?.Model != null)
        {
            UpPlot.Model.Title = I18n.T("stats.plot.up");
            UpPlot.Model.InvalidatePlot(false);
        }
    }

    /// <summary>Übernimmt vorhandene Tagesmaxwerte, damit die Anzeige nach Neustarts/Profilwechsel nicht auf 0 springt.</summary>
    public void SeedTodayStats(double maxRxBps, double maxTxBps, double avgRxBps, double avgTxBps, int samples)
    {
        EnsureLanguageSync();
        _today = DateTime.Today;
        _maxRxTodayBps = Math.Max(_maxRxTodayBps, maxRxBps);
        _maxTxTodayBps = Math.Max(_maxTxTodayBps, maxTxBps);

        _cntToday     = Math.Max(0, samples);
        _sumRxTodayBps = Math.Max(0, samples) * Math.Max(0.0, avgRxBps);
        _sumTxTodayBps = Math.Max(0, samples) * Math.Max(0.0, avgTxBps);

        MaxTodayValue.Text = RateFmt(_maxRxTodayBps);
        AvgTodayValue.Text = RateFmt(_cntToday > 0 ? (_sumRxTodayBps / _cntToday) : 0.0);
    }

    private void ApplyStaticTexts()
    {
        CurDownLabel.Text   = I18n.T("stats.box.down");
        CurUpLabel.Text     = I18n.T("stats.box.up");
        MaxTodayLabel.Text  = I18n.T("stats.box.maxToday");
        AvgTodayLabel.Text  = I18n.T("stats.box.avgToday");

        // The footer is cleared first because this runs on every language change, and it would
        // otherwise collect duplicate runs and links.
        Footer.Inlines.Clear();
        Footer.Inlines.Add(new Run(I18n.T("stats.footer.prefix") + " "));
        var link = new Hyperlink(new Run("Example-Portal"))
        {
            NavigateUri = new Uri("https://www.portal.example")
        };
        link.RequestNavigate += OnLink;
        Footer.Inlines.Add(link);
        Footer.Inlines.Add(new Run(" " + I18n.T("stats.footer.suffix")));
    }
    
    /// <summary>
    /// DateTimeAxis measures in days, so one minute is 1/1440 ≈ 0.000694 and gives a tick each
    /// minute.
    /// </summary>
    private static DateTimeAxis MakeMinuteAxis()
    {
        var tickEvery1m = TimeSpan.FromMinutes(1).TotalDays;
        return new DateTimeAxis
        {
            Position  = AxisPosition.Bottom,
            StringFormat = "HH:mm",
            IntervalType = DateTimeIntervalType.Minutes,
            MinorIntervalType = DateTimeIntervalType.Minutes,
            MajorStep = tickEvery1m,
            MinorStep = tickEvery1m,
            IsPanEnabled = false,
            IsZoomEnabled = false
        };
    }
    
    /// <summary>
    /// Builds a model only for a plot that has none, then fills each cached handle that is still
    /// null. The First calls would throw on a model lacking a bottom DateTimeAxis or a left
    /// LinearAxis, but models built here always have both.
    /// </summary>
    private void EnsureModels()
    {
        if (DownPlot.Model == null)
        {
            var m = new PlotModel { Title = I18n.T("stats.plot.down") }; // Styling kommt zuletzt
            var tAxis = MakeMinuteAxis();
            var yAxis = new LinearAxis { Position = AxisPosition.Left, Title = "MBit/s", Minimum = 0, IsPanEnabled = false, IsZoomEnabled = false };
            var s = new LineSeries { Title = null, StrokeThickness = 1.5 };
            m.Axes.Add(tAxis); m.Axes.Add(yAxis); m.Series.Add(s);
            Theme.ApplyNordSoft(m);
            DownPlot.Model = m;
        }
        if (UpPlot.Model == null)
        {
            var m = new PlotModel { Title = I18n.T("stats.plot.up") }; // Styling kommt zuletzt
            var tAxis = MakeMinuteAxis();
            var yAxis = new LinearAxis { Position = AxisPosition.Left, Title = "MBit/s", Minimum = 0, IsPanEnabled = false, IsZoomEnabled = false };
            var s = new LineSeries { Title = null, StrokeThickness = 1.5 };
            m.Axes.Add(tAxis); m.Axes.Add(yAxis); m.Series.Add(s);
            Theme.ApplyNordSoft(m);
            UpPlot.Model = m;
        }

        _downSeries ??= DownPlot.Model.Series.OfType<LineSeries>().FirstOrDefault();
        _upSeries   ??= UpPlot.Model.Series.OfType<LineSeries>().FirstOrDefault();

        _downTime ??= DownPlot.Model.Axes.OfType<DateTimeAxis>().First(a => a.Position == AxisPosition.Bottom);
        _upTime   ??= UpPlot.Model.Axes.OfType<DateTimeAxis>().First(a => a.Position == AxisPosition.Bottom);

        _downY ??= DownPlot.Model.Axes.OfType<LinearAxis>().First(a => a.Position == AxisPosition.Left);
        _upY   ??= UpPlot.Model.Axes.OfType<LinearAxis>().First(a => a.Position == AxisPosition.Left);
    }

    /// <summary>
    /// Decimal units: 750,000 gives "750 KBit/s", and 2,500,000 gives kb = 2500, then mb = 2.5, so
    /// "2.5 MBit/s".
    /// </summary>
    private static string RateFmt(double bps)
    {
        var kb = bps / 1000.0;
        if (kb < 1000) return kb.ToString("0.#") + " KBit/s";
        var mb = kb / 1000.0;
        return mb.ToString("0.##") + " MBit/s";
    }

    /// <summary>Neuer Messpunkt. Float-Bit/s.</summary>
    public void PushSample(DateTime _t, double rxBps, double txBps)
    {
        // The X position comes from DateTime.Now, not from the timestamp parameter.
        EnsureLanguageSync();
        EnsureModels();

        // Tageswechsel -> Min/Max/Avg reset
        if (DateTime.Today != _today)
        {
            // The day check comes before accumulating, so the first sample of a new day starts its
            // statistics instead of being added to yesterday's.
            _today = DateTime.Today;
            _maxRxTodayBps = _maxTxTodayBps = 0;
            _sumRxTodayBps = _sumTxTodayBps = 0;
            _cntToday = 0;
        }

        // Kacheln
        CurDownValue.Text = RateFmt(rxBps);
        CurUpValue.Text   = RateFmt(txBps);

        _maxRxTodayBps = Math.Max(_maxRxTodayBps, rxBps);
        _maxTxTodayBps = Math.Max(_maxTxTodayBps, txBps);
        _sumRxTodayBps += rxBps;
        _sumTxTodayBps += txBps;
        _cntToday++;

        var avgRxToday = _cntToday > 0 ? _sumRxTodayBps / _cntToday : 0.0;
        MaxTodayValue.Text = RateFmt(_maxRxTodayBps);
        AvgTodayValue.Text = RateFmt(avgRxToday);

        // The tiles above are already updated, so only the chart part is skipped while models are
        // missing.
        if (_downSeries == null || _upSeries == null || _downTime == null || _upTime == null || _downY == null || _upY == null)
        {
            return; // Modelle nicht bereit
        }

        var now     = DateTime.Now;
        double xTime = DateTimeAxis.ToDouble(now);
        // Bit/s to MBit/s, matching the "MBit/s" Y axis title.
        double mbDown = rxBps / 1_000_000.0;
        double mbUp   = txBps / 1_000_000.0;

        _downSeries.Points.Add(new DataPoint(xTime, mbDown));
        _upSeries.Points.Add(new DataPoint(xTime, mbUp));

        // Read on every sample, so a changed setting takes effect at the next push; a setting of
        // 30 becomes 20 and 0 becomes 1.
        var minutes = Math.Clamp(ProgramState.Settings.PlotMinutes, 1, 20);

        // X-Fenster: rollendes N-Minuten-Fenster
        double minX = DateTimeAxis.ToDouble(now.AddMinutes(-minutes));
        double maxX = xTime;
        // Points outside the window are removed, so series memory stays bounded by the window
        // length.
        TrimOld(_downSeries, minX);
        TrimOld(_upSeries,   minX);

        _downTime.Minimum = minX; _downTime.Maximum = maxX;
        _upTime.Minimum   = minX; _upTime.Maximum   = maxX;

        // Y: robust immer mit Start bei 0, Obergrenze an Datenmaximum anpassen
        _downY.Minimum = 0;
        _upY.Minimum   = 0;
        // 25% headroom over the visible peak, with a floor of 1 MBit/s: a peak of 8 gives 10, and
        // a peak of 0.4 gives 1.
        _downY.Maximum = Math.Max(1.0, _downSeries.Points.Count > 0 ? _downSeries.Points.Max(p => p.Y) * 1.25 : 1.0);
        _upY.Maximum   = Math.Max(1.0, _upSeries.Points.Count   > 0 ? _upSeries.Points.Max(p => p.Y)   * 1.25 : 1.0);

        DownPlot.Model.InvalidatePlot(true);
        UpPlot.Model.InvalidatePlot(true);
    }

    /// <summary>
    /// Removes from the front only, which relies on points being appended in time order; an older
    /// point after a newer one would stay.
    /// </summary>
    private static void TrimOld(LineSeries s, double cutoff)
    {
        while (s.Points.Count > 0 && s.Points[0].X < cutoff)
            s.Points.RemoveAt(0);
    }

    private void OnPlotSettingsClick(object sender, RoutedEventArgs e)
    {
        var dlg = new StatsPlotSettingsDialog { Owner = this };
        dlg.InitFromSettings(ProgramState.Settings);
        // Settings are changed and saved only on OK; Cancel leaves everything untouched.
        if (dlg.ShowDialog() == true)
        {
            // persistieren + sofort anwenden
            ProgramState.Settings.PlotMinutes          = dlg.PlotMinutes;
            ProgramState.Settings.StatsPlotBackground  = dlg.PlotBackgroundHex;
            ProgramState.Settings.StatsDownLineColor   = dlg.DownLineHex;
            ProgramState.Settings.StatsUpLineColor     = dlg.UpLineHex;
            ProgramState.Settings.Save();

            ApplyPlotAppearance(); // wirkt auf beide PlotViewer
        }
    }
    
    /// <summary>
    /// A missing "#" is added, so "FF336699" is read as ARGB with alpha FF. Lengths other than 7 or
    /// 9 and invalid hex digits (Convert throws) both return the fallback.
    /// </summary>
    private static OxyColor ParseHex(string hex, OxyColor fallback)
    {
        if (string.IsNullOrWhiteSpace(hex)) return fallback;
        var s = hex.StartsWith("#") ? hex : "#" + hex;
        try
        {
            if (s.Length == 9) // #AARRGGBB
            {
                byte a = Convert.ToByte(s.Substring(1,2),16);
                byte r = Convert.ToByte(s.Substring(3,2),16);
                byte g = Convert.ToByte(s.Substring(5,2),16);
                byte b = Convert.ToByte(s.Substring(7,2),16);
                return OxyColor.FromArgb(a,r,g,b);
            }
            if (s.Length == 7) // #RRGGBB
            {
                byte r = Convert.ToByte(s.Substring(1,2),16);
                byte g = Convert.ToByte(s.Substring(3,2),16);
                byte b = Convert.ToByte(s.Substring(5,2),16);
                return OxyColor.FromRgb(r,g,b);
            }
        }
        catch { }
        return fallback;
    }

    /// <summary>
    /// Each fallback is the colour the model or series already has, so an empty or unparsable
    /// setting keeps the theme colour. Both plots share the one background.
    /// </summary>
    public void ApplyPlotAppearance()
    {
        EnsureModels();

        var s = ProgramState.Settings;

        // Hintergrund beider Plots
        var bg = ParseHex(s.StatsPlotBackground, DownPlot.Model.Background);
        DownPlot.Model.Background = bg;
        UpPlot.Model.Background   = bg;

        // Linienfarben
        var dl = ParseHex(s.StatsDownLineColor, _downSeries?.Color ?? OxyColors.White);
        var ul = ParseHex(s.StatsUpLineColor,   _upSeries  ?.Color ?? OxyColors.White);

        if (_downSeries != null) _downSeries.Color = dl;
        if (_upSeries   != null) _upSeries.Color   = ul;

        DownPlot.Model.InvalidatePlot(false);
        UpPlot.Model.InvalidatePlot(false);
    }

    // Verbrauchsübersicht inkl. optionaler Splittung
    public void UpdateUsage(double dayGiB, double last7GiB, double last30GiB,
                            double yesterdayGiB, string _conn)
    {
        EnsureLanguageSync();
        bool isGb = ProgramState.Settings.TrafficDisplayUnit == TrafficUnit.GB;
        double f = isGb ? 1.073741824 : 1.0;
        string unit = isGb ? "GB" : "GiB";

        string header = string.Format(I18n.T("usage.title"), unit);
        string list = $"{I18n.T("usage.today")} {dayGiB*f:0.00} | " +
                      $"{I18n.T("usage.yesterday")} {yesterdayGiB*f:0.00} | " +
                      $"{I18n.T("usage.last7")} {last7GiB*f:0.00} | " +
                      $"{I18n.T("usage.last30")} {last30GiB*f:0.00}";
        var text = header + "\n" + list;

        // The split starts at -1, so this line stays hidden until SetTrafficSplit has been called
        // with non-negative values.
        if (_splitDownPct >= 0 && _splitUpPct >= 0)
            text += $"\n{I18n.T("stats.split.header")}: {I18n.T("label.download")} {_splitDownPct:0.#}% - {I18n.T("label.upload")} {_splitUpPct:0.#}%";

        Usage.Text = text;
    }

    /// <summary>
    /// Only stores the values; they show up at the next UpdateUsage call.
    /// </summary>
    public void SetTrafficSplit(double downPct, double upPct) { _splitDownPct = downPct; _splitUpPct = upPct; }
    public void SetXDaysTotalGB(double _xDaysGB) {}
    public void SetQuotaForecast(string text) { Forecast.Text = text; }

    /// <summary>
    /// UseShellExecute hands the URL to the default handler, and Handled stops the Hyperlink's own
    /// navigation. Start failures are swallowed.
    /// </summary>
    private void OnLink(object sender, RequestNavigateEventArgs e)
    { try { Process.Start(new ProcessStartInfo { FileName = e.Uri.AbsoluteUri, UseShellExecute = true }); } catch { }
      e.Handled = true; }
}
