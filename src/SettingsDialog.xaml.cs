/*
 * The dialog edits the AppSettings object it receives in place rather than a copy. The constructor
 * fills the captions from I18n and then loads every control from the settings. OnSave reads each
 * control back into that object, calls Save and sets DialogResult to true. The reset button saves
 * one timestamp at once, whether or not the dialog is later saved. Backup and restore hand the
 * work to the running App and report success or failure in message boxes, logging each failure.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Serilog;

namespace HighspeedMonitor;

/// <summary>The settings window: shows the AppSettings it is given and writes them back on save.</summary>
public partial class SettingsDialog : Window
{
    /// <summary>
    /// This array is both the list shown and the set of accepted codes: a stored code outside it is
    /// shown as "de".
    /// </summary>
    private static readonly string[] Languages = { "de", "en", "pt", "es", "fr", "it", "da", "no", "sv" };
    private const string DbFilter = "*.db|*.db|*.*|*.*";
    private readonly AppSettings _s;

    public SettingsDialog(AppSettings settings)
    {
        InitializeComponent();
        _s = settings;
        ApplyTexts();
        ShowSettings();
    }

    private void ApplyTexts()
    {
        Title = I18n.T("tooltip.settings");
        LblLanguage.Text = I18n.T("settings.lbl.language");
        LblOverlayUnit.Text = I18n.T("settings.lbl.overlayUnit");
        LblTrafficUnit.Text = I18n.T("settings.lbl.trafficUnit");
        LblOverlayPos.Text = I18n.T("settings.lbl.overlayPos");
        LblAdapter.Text = I18n.T("settings.lbl.adapter");
        LblArrowStyle.Text = I18n.T("settings.lbl.arrowStyle");
        LblTaskbarOffset.Text = I18n.T("settings.lbl.taskbarOffset");
        ChkAggregate.Content = I18n.T("settings.lbl.aggregateAdapters");
        ChkAutostart.Content = I18n.T("settings.lbl.autostart");
        ChkHideFullscreen.Content = I18n.T("settings.lbl.hideFullscreen");
        GrpCappedPlan.Header = I18n.T("settings.grp.cappedPlan");
        ChkCapped.Content = I18n.T("settings.chk.cappedPlan");
        LblMonthlyCap.Text = I18n.T("settings.lbl.monthlyCapGB");
        LblWarnPercent.Text = I18n.T("settings.lbl.warnPercent");
        LblCycleReset.Text = I18n.T("settings.lbl.cycleReset");
        RbMonthly.Content = I18n.T("settings.cycle.monthly");
        RbEveryN.Content = I18n.T("settings.cycle.everyN");
        LblCycleDays.Text = I18n.T("settings.lbl.cycleDays");
        LblCycleStart.Text = I18n.T("settings.lbl.cycleStart");
        BtnResetNow.Content = I18n.T("settings.btn.resetNow");
        GrpDatabase.Header = I18n.T("settings.grp.database");
        BtnBackup.Content = I18n.T("settings.btn.backup");
        BtnRestore.Content = I18n.T("settings.btn.restore");
        BtnSave.Content = I18n.T("settings.btn.save");
        BtnCancel.Content = I18n.T("settings.btn.cancel");
    }

    private void ShowSettings()
    {
        CmbLanguage.ItemsSource = Languages;
        // The stored code is trimmed and lower-cased before matching, so " EN " selects "en",
        // while null or "nl" both fall back to "de".
        CmbLanguage.SelectedItem = Languages.FirstOrDefault(l => l == (_s.Language ?? "de").Trim().ToLowerInvariant()) ?? "de";
        CmbOverlayUnit.ItemsSource = Enum.GetValues<RateUnit>();
        CmbOverlayUnit.SelectedItem = _s.OverlayUnit;
        CmbTrafficUnit.ItemsSource = Enum.GetValues<TrafficUnit>();
        CmbTrafficUnit.SelectedItem = _s.TrafficDisplayUnit;
        CmbOverlayPos.ItemsSource = Enum.GetValues<OverlayCorner>();
        CmbOverlayPos.SelectedItem = _s.OverlayPosition;

        // automatic first, then the known adapters as in the tray menu
        CmbAdapter.Items.Add(new ComboBoxItem { Content = I18n.T("menu.auto") });
        foreach (var a in _s.KnownAdapters.OrderBy(k => k.Name))
            CmbAdapter.Items.Add(new ComboBoxItem { Content = $"{a.Type} – {a.Name}", Tag = a.Id });
        // The automatic entry has a null Tag, so a null adapter id matches it; an id no longer
        // among the known adapters also falls back to it. On save, that null Tag becomes a null
        // SelectedAdapterId.
        CmbAdapter.SelectedItem = CmbAdapter.Items.Cast<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == _s.SelectedAdapterId)
                                  ?? CmbAdapter.Items[0];

        CmbArrowStyle.ItemsSource = new[] { I18n.T("settings.arrow.arrows"), I18n.T("settings.arrow.letters") };
        CmbArrowStyle.SelectedIndex = (int)_s.TaskbarArrowStyle;
        // Numbers are formatted with the current culture, matching the culture used to parse them
        // on save; in a culture with a decimal comma, a cap of 1.5 shows as "1,5" and parses back
        // to 1.5.
        TxtTaskbarOffset.Text = _s.TaskbarOverlayOffsetChars.ToString(CultureInfo.CurrentCulture);
        ChkAggregate.IsChecked = _s.AggregateAdapters;
        ChkAutostart.IsChecked = _s.AutoStart;
        ChkHideFullscreen.IsChecked = _s.HideOnFullscreen;

        ChkCapped.IsChecked = _s.MonitorCappedPlan;
        TxtMonthlyCap.Text = _s.MonthlyCapGB.ToString(CultureInfo.CurrentCulture);
        TxtWarnPercent.Text = _s.WarnPercent.ToString(CultureInfo.CurrentCulture);
        RbMonthly.IsChecked = _s.BillingCycleMode == BillingCycleMode.MonthlyOnDay;
        RbEveryN.IsChecked = _s.BillingCycleMode == BillingCycleMode.EveryNDays;
        TxtCycleDay.Text = _s.BillingCycleDay.ToString(CultureInfo.CurrentCulture);
        TxtCycleDays.Text = _s.BillingCycleLengthDays.ToString(CultureInfo.CurrentCulture);
        DpCycleStart.SelectedDate = _s.BillingCycleAnchorDate;
    }

    // a number that doesn't parse keeps the previous value
    private static int ParseInt(string text, int previous) =>
        int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var v) ? v : previous;

    private void OnSave(object sender, RoutedEventArgs e)
    {
        _s.Language = (string)CmbLanguage.SelectedItem;
        _s.OverlayUnit = (RateUnit)CmbOverlayUnit.SelectedItem;
        _s.TrafficDisplayUnit = (TrafficUnit)CmbTrafficUnit.SelectedItem;
        var corner = (OverlayCorner)CmbOverlayPos.SelectedItem;
        // The custom-position flag is only cleared when the corner really changes; choosing the
        // same corner leaves it as it was.
        if (corner != _s.OverlayPosition) _s.OverlayUseCustomPos = false;   // else PlaceOverlay keeps the dragged position
        _s.OverlayPosition = corner;
        _s.SelectedAdapterId = ((ComboBoxItem)CmbAdapter.SelectedItem).Tag as string;
        _s.AggregateAdapters = ChkAggregate.IsChecked == true;

        bool autoStart = ChkAutostart.IsChecked == true;
        // The registry is only touched when the box differs from the stored flag. A failed write
        // is logged and the rest of the save still goes ahead, so the next opening shows the old
        // state.
        if (autoStart != _s.AutoStart)
        {
            // the setting follows the registry only when the write succeeded
            try { AutoStart.SetEnabled(autoStart); _s.AutoStart = autoStart; }
            catch (Exception ex) { Log.Warning(ex, "AutoStart.SetEnabled"); }
        }
        _s.HideOnFullscreen = ChkHideFullscreen.IsChecked == true;
        _s.TaskbarArrowStyle = (TaskbarArrowStyle)CmbArrowStyle.SelectedIndex;
        _s.TaskbarOverlayOffsetChars = ParseInt(TxtTaskbarOffset.Text, _s.TaskbarOverlayOffsetChars);

        _s.MonitorCappedPlan = ChkCapped.IsChecked == true;
        // The cap uses double parsing with the same rule as ParseInt: text that doesn't parse
        // leaves the previous cap.
        if (double.TryParse(TxtMonthlyCap.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var cap)) _s.MonthlyCapGB = cap;
        _s.WarnPercent = ParseInt(TxtWarnPercent.Text, _s.WarnPercent);
        // Anything other than the every-N-days button being checked is stored as the monthly mode.
        _s.BillingCycleMode = RbEveryN.IsChecked == true ? BillingCycleMode.EveryNDays : BillingCycleMode.MonthlyOnDay;
        _s.BillingCycleDay = ParseInt(TxtCycleDay.Text, _s.BillingCycleDay);
        _s.BillingCycleLengthDays = ParseInt(TxtCycleDays.Text, _s.BillingCycleLengthDays);
        // A cleared date picker stores a null anchor date.
        _s.BillingCycleAnchorDate = DpCycleStart.SelectedDate;

        _s.Save();
        // Setting DialogResult closes the modal window and tells the caller that the settings were
        // saved.
        DialogResult = true;
    }

    private bool Ask(string text, string title) =>
        MessageBox.Show(this, text, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    private void Tell(string text, string title, MessageBoxImage image = MessageBoxImage.Information) =>
        MessageBox.Show(this, text, title, MessageBoxButton.OK, image);

    // Starts the cap counter again from now; the stored statistics stay.
    private void OnResetNow(object sender, RoutedEventArgs e)
    {
        var title = I18n.T("settings.resetNow.confirm.title");
        if (!Ask(I18n.T("settings.resetNow.confirm.text"), title)) return;
        // The time is stored in UTC and saved at once, so Cancel afterwards doesn't undo it.
        _s.LastManualResetUtc = DateTime.UtcNow;
        _s.Save();
        Tell(I18n.T("settings.resetNow.done"), title);
    }

    private void OnBackup(object sender, RoutedEventArgs e)
    {
        // The suggested file name uses the local time in the pattern yyyyMMdd_HHmm, so backups
        // taken in different minutes get different default names.
        var dlg = new SaveFileDialog { Filter = DbFilter, DefaultExt = ".db", FileName = $"highspeed_{DateTime.Now:yyyyMMdd_HHmm}.db" };
        if (dlg.ShowDialog(this) != true) return;
        var title = I18n.T("settings.grp.database");
        try
        {
            ((App)Application.Current).BackupDatabase(dlg.FileName);
            Tell(string.Format(I18n.T("settings.backup.done"), dlg.FileName), title);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Backup");
            Tell(string.Format(I18n.T("settings.backup.failed"), ex.Message), title, MessageBoxImage.Error);
        }
    }

    private void OnRestore(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = DbFilter };
        if (dlg.ShowDialog(this) != true) return;
        // The file is picked first and confirmed second; declining either step returns before
        // anything is restored.
        if (!Ask(I18n.T("settings.restore.confirm.text"), I18n.T("settings.restore.confirm.title"))) return;
        var title = I18n.T("settings.grp.database");
        try
        {
            var app = (App)Application.Current;
            // The foreign ids are read from the restored database, so they describe the restored
            // data. An exception from the lookup or the remap lands in the same catch after
            // RestoreDatabase has already returned.
            app.RestoreDatabase(dlg.FileName);
            // data of adapters this computer doesn't know: offer to move it to the current one
            var foreign = app.GetForeignAdapterIdsInDb();
            // Answering No to the remap question still leads to the plain restore message, and the
            // foreign rows stay under their old ids.
            if (foreign.Count > 0 && Ask(string.Format(I18n.T("settings.restore.remap.text"), foreign.Count), title))
            {
                int moved = app.RemapAdapterIds(foreign, app.GetRemapTargetAdapterId());
                Tell(string.Format(I18n.T("settings.restore.remap.done"), moved), title);
            }
            else Tell(I18n.T("settings.restore.done"), title);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Restore");
            Tell(string.Format(I18n.T("settings.restore.failed"), ex.Message), title, MessageBoxImage.Error);
        }
    }
}
