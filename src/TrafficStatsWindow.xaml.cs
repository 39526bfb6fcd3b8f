/*
 * Charts download and upload traffic as stacked bars over the last 30 days, 12 weeks or 12 months.
 * ReloadData reads daily totals from the application for that span. It buckets them by day,
 * Monday-start week or calendar month and scales bytes to GB or GiB as the settings choose.
 * BuildPlot turns the parallel label and value lists into a fresh OxyPlot model. The summary line
 * and the empty-state text come from the same scaled totals, and the range radio buttons trigger a
 * reload only once construction has finished.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace HighspeedMonitor;

public partial class TrafficStatsWindow : Window
{
    private static readonly OxyColor DownColor = OxyColor.FromRgb(0x5e, 0x81, 0xac);
    private static readonly OxyColor UpColor = OxyColor.FromRgb(0x88, 0xc0, 0xd0);
    /// <summary>
    /// Stays false until InitializeComponent returns, so a range event raised while the XAML loads
    /// does not start a reload.
    /// </summary>
    private bool _initialized;

    private enum Range { Days, Weeks, Months }

    public TrafficStatsWindow()
    {
        InitializeComponent();
        _initialized = true;
        ApplyLanguage();
    }

    public void ApplyLanguage()
    {
        Title = "HighspeedMonitor – " + I18n.T("traffic.window.title");
        RbDays.Content = I18n.T("traffic.range.days");
        RbWeeks.Content = I18n.T("traffic.range.weeks");
        RbMonths.Content = I18n.T("traffic.range.months");
        LegendDown.Text = I18n.T("label.download");
        LegendUp.Text = I18n.T("label.upload");
        EmptyText.Text = I18n.T("traffic.empty");
    }

    /// <summary>
    /// Days is the fallback when neither the weeks nor the months button is checked.
    /// </summary>
    private Range CurrentRange => RbWeeks.IsChecked == true ? Range.Weeks
        : RbMonths.IsChecked == true ? Range.Months : Range.Days;

    private void OnRangeChanged(object sender, RoutedEventArgs e)
    {
        if (!_initialized) return;
        ReloadData();
    }

    public void ReloadData()
    {
        try
        {
            // Texts are reapplied on every reload, so a language change shows when the window
            // refreshes.
            ApplyLanguage();
            var gb = ProgramState.Settings.TrafficDisplayUnit == TrafficUnit.GB;
            var unit = gb ? "GB" : "GiB";
            // A GB is 10^9 bytes and a GiB is 2^30 bytes, so 1,500,000,000 bytes shows as 1.50 GB
            // or 1.40 GiB.
            var div = gb ? 1_000_000_000.0 : 1_073_741_824.0;

            var today = DateTime.Today;
            // Today minus 29 gives 30 days inclusive. The weeks span starts 77 days (11 weeks)
            // before this Monday, so it covers 12 weeks including the current one, and the months
            // span starts on the first of the month 11 months back, so it covers 12 months.
            DateTime from = CurrentRange switch
            {
                Range.Days => today.AddDays(-29),
                Range.Weeks => StartOfWeek(today).AddDays(-77), // last 12 weeks
                _ => new DateTime(today.Year, today.Month, 1).AddMonths(-11),
            };

            // The end passed is midnight after today, one day past the last bucket the loops fill.
            var data = ((App)Application.Current).GetDailyTraffic(from, today.AddDays(1));

            var labels = new List<string>();
            var dl = new List<double>();
            var ul = new List<double>();

            switch (CurrentRange)
            {
                case Range.Days:
                    // A repeated day would make ToDictionary throw, and the catch below would then
                    // log it.
                    var byDay = data.ToDictionary(d => d.Day, d => d);
                    for (var day = from; day <= today; day = day.AddDays(1))
                    {
                        labels.Add(day.ToString("dd.MM.", CultureInfo.CurrentCulture));
                        byDay.TryGetValue(day, out var d);
                        dl.Add(d.Down / div);
                        ul.Add(d.Up / div);
                    }
                    break;
                case Range.Weeks:
                    // Days are keyed by the Monday of their week, so the keys match the Mondays
                    // the loop steps through.
                    var byWeek = data
                        .GroupBy(d => StartOfWeek(d.Day))
                        .ToDictionary(g => g.Key, g => (Down: g.Sum(x => x.Down), Up: g.Sum(x => x.Up)));
                    for (var w = StartOfWeek(from); w <= today; w = w.AddDays(7))
                    {
                        labels.Add("W" + ISOWeek.GetWeekOfYear(w).ToString(CultureInfo.InvariantCulture));
                        // A week with no data gets the default (0, 0) tuple and plots as zero.
                        byWeek.TryGetValue(w, out var d);
                        dl.Add(d.Down / div);
                        ul.Add(d.Up / div);
                    }
                    break;
                default:
                    // Keys are firsts of months, matching from, which is itself a first, so
                    // AddMonths keeps landing on keys.
                    var byMonth = data
                        .GroupBy(d => new DateTime(d.Day.Year, d.Day.Month, 1))
                        .ToDictionary(g => g.Key, g => (Down: g.Sum(x => x.Down), Up: g.Sum(x => x.Up)));
                    for (var m = from; m <= today; m = m.AddMonths(1))
                    {
                        labels.Add(m.ToString("MMM yy", CultureInfo.CurrentCulture));
                        byMonth.TryGetValue(m, out var d);
                        dl.Add(d.Down / div);
                        ul.Add(d.Up / div);
                    }
                    break;
            }

            BuildPlot(labels, dl, ul, unit, CurrentRange);

            // The totals are sums of the scaled buckets, so they are already in the display unit
            // and cover only the plotted span.
            var sumDown = dl.Sum();
            var sumUp = ul.Sum();
            SummaryText.Text =
                $"{I18n.T("label.download")} {sumDown:0.00} {unit}   ·   {I18n.T("label.upload")} {sumUp:0.00} {unit}   ·   {I18n.T("traffic.sum")} {(sumDown + sumUp):0.00} {unit}";
            EmptyText.Visibility = (sumDown + sumUp) <= 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so anything set before the failing step stays as
            // it was.
            Serilog.Log.Error(ex, "TrafficStatsWindow.ReloadData");
        }
    }

    private void BuildPlot(List<string> labels, List<double> down, List<double> up, string unit, Range range)
    {
        var model = new PlotModel();

        // In the days view the gaps are narrower and labels are tilted, because that view has 30
        // labels on the axis.
        var catAxis = new CategoryAxis
        {
            Position = AxisPosition.Bottom,
            Key = "CatAxis",
            GapWidth = range == Range.Days ? 0.35 : 0.6,
            Angle = range == Range.Days ? -60 : 0,
            IsPanEnabled = false,
            IsZoomEnabled = false,
        };
        catAxis.Labels.AddRange(labels);

        // Values start at zero, with 8% headroom above the tallest stack.
        var valAxis = new LinearAxis
        {
            Position = AxisPosition.Left,
            Key = "ValAxis",
            Title = unit,
            Minimum = 0,
            MinimumPadding = 0,
            MaximumPadding = 0.08,
            IsPanEnabled = false,
            IsZoomEnabled = false,
        };

        // Both series share a stack group, so each upload bar sits on its download bar; the
        // tracker shows the category, then the series title and value.
        var dlSeries = new BarSeries
        {
            Title = I18n.T("label.download"),
            XAxisKey = "ValAxis",
            YAxisKey = "CatAxis",
            IsStacked = true,
            StackGroup = "t",
            FillColor = DownColor,
            StrokeThickness = 0,
            TrackerFormatString = "{1}\n{0}: {2:0.00} " + unit,
        };
        var ulSeries = new BarSeries
        {
            Title = I18n.T("label.upload"),
            XAxisKey = "ValAxis",
            YAxisKey = "CatAxis",
            IsStacked = true,
            StackGroup = "t",
            FillColor = UpColor,
            StrokeThickness = 0,
            TrackerFormatString = "{1}\n{0}: {2:0.00} " + unit,
        };
        // Items are matched to labels by index, so all three lists must have the same length and
        // order, as ReloadData fills them in one loop.
        for (var i = 0; i < labels.Count; i++)
        {
            dlSeries.Items.Add(new BarItem(down[i]));
            ulSeries.Items.Add(new BarItem(up[i]));
        }

        model.Axes.Add(catAxis);
        model.Axes.Add(valAxis);
        model.Series.Add(dlSeries);
        model.Series.Add(ulSeries);

        Theme.ApplyNordSoft(model);
        Plot.Model = model;
    }

    /// <summary>
    /// DayOfWeek counts Sunday as 0, so (n + 6) % 7 gives the days since Monday: Sunday 6,
    /// Wednesday 2, Monday 0.
    /// </summary>
    private static DateTime StartOfWeek(DateTime d) => d.Date.AddDays(-(((int)d.DayOfWeek + 6) % 7));
}
