/*
 * The dialog collects a plot window in minutes and three colour strings into its own properties
 * and never writes AppSettings itself. The caller calls InitFromSettings before showing it and
 * reads the properties after DialogResult is true. Empty colour fields become null.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace HighspeedMonitor;

/// <summary>Settings of the live plots: window in minutes and the colours (#RRGGBB or #AARRGGBB, empty = theme).</summary>
public partial class StatsPlotSettingsDialog : Window
{
    /// <summary>
    /// The value 1 stays in place if InitFromSettings isn't called and the minutes text doesn't
    /// parse.
    /// </summary>
    public int PlotMinutes { get; private set; } = 1;
    public string? PlotBackgroundHex { get; private set; }
    public string? DownLineHex { get; private set; }
    public string? UpLineHex { get; private set; }

    public StatsPlotSettingsDialog()
    {
        InitializeComponent();
        Title = I18n.T("plot.title");
        LblMinutes.Text = I18n.T("plot.lbl.minutes");
        LblBackground.Text = I18n.T("plot.lbl.background");
        LblDown.Text = I18n.T("plot.lbl.down");
        LblUp.Text = I18n.T("plot.lbl.up");
        BtnPickBackground.Content = BtnPickDown.Content = BtnPickUp.Content = I18n.T("plot.btn.pickColor");
        BtnReset.Content = I18n.T("plot.btn.reset");
        BtnOk.Content = I18n.T("plot.btn.ok");
        BtnCancel.Content = I18n.T("plot.btn.cancel");
    }

    public void InitFromSettings(AppSettings s)
    {
        // The stored value is copied here so that text that fails to parse on OK keeps it instead
        // of the default 1.
        PlotMinutes = s.PlotMinutes;
        TxtMinutes.Text = s.PlotMinutes.ToString(CultureInfo.CurrentCulture);
        TxtBackground.Text = s.StatsPlotBackground ?? "";
        TxtDown.Text = s.StatsDownLineColor ?? "";
        TxtUp.Text = s.StatsUpLineColor ?? "";
    }

    /// <summary>
    /// Whitespace-only text becomes null; any other text is only trimmed and isn't checked as hex
    /// here.
    /// </summary>
    private static string? HexOrNull(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    private void OnPickColor(object sender, RoutedEventArgs e)
    {
        // Each pick button's Tag must hold the TextBox it fills; otherwise the click does nothing.
        if ((sender as Button)?.Tag is not TextBox box) return;
        using var dlg = new System.Windows.Forms.ColorDialog { FullOpen = true };
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            box.Text = $"#{dlg.Color.R:X2}{dlg.Color.G:X2}{dlg.Color.B:X2}";
    }

    // back to the theme's colours and the default window of 1 minute
    private void OnReset(object sender, RoutedEventArgs e)
    {
        TxtMinutes.Text = "1";
        TxtBackground.Text = TxtDown.Text = TxtUp.Text = "";
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        if (int.TryParse(TxtMinutes.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var minutes))
            PlotMinutes = Math.Clamp(minutes, 1, 20);
        PlotBackgroundHex = HexOrNull(TxtBackground.Text);
        DownLineHex = HexOrNull(TxtDown.Text);
        UpLineHex = HexOrNull(TxtUp.Text);
        DialogResult = true;
    }
}
