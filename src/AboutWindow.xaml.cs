/*
 * Fills the about window with the application title and version, the current year, a fixed privacy
 * notice and licence text, and opens clicked hyperlinks with the system's default handler. The
 * constructor loads the XAML first and then populates the named text elements. Licence and
 * third-party sections come from files beside the executable, with built-in lines used when a file
 * is absent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Navigation;

namespace HighspeedMonitor;

/// <summary>
/// The "Über" window: application name and version, copyright year,
/// privacy notice and licence texts.
/// </summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        // Must follow InitializeComponent, because Populate writes to AppNameVersion, YearRun,
        // PrivacyText and LicensesBox, which the XAML creates.
        Populate();
    }

    private void Populate()
    {
        var asm = Assembly.GetExecutingAssembly();
        string? info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Prefers the informational version. An empty or whitespace one falls back to the assembly
        // version, and to "1.0" if that is null.
        string versionLong = !string.IsNullOrWhiteSpace(info)
            ? info
            : (asm.GetName().Version?.ToString() ?? "1.0");

        AppNameVersion.Text = $"{I18n.T("title")} — {I18n.T("about.version")} {versionLong}";
        // Taken from the local clock each time the window opens, so the year is never stored.
        YearRun.Text = DateTime.Now.Year.ToString();
        PrivacyText.Text = Environment.NewLine
            + "Diese Anwendung verarbeitet keine personenbezogenen Daten außerhalb Ihres Geräts."
            + Environment.NewLine + Environment.NewLine
            + "Es werden keine Telemetriedaten, Nutzungsprofile, Lizenzprüfungen oder Update-Abfragen an den Anbieter übermittelt."
            + Environment.NewLine + Environment.NewLine
            + "Es kommen keine Cookies, Tracker oder Analyse-Bibliotheken bzw. Tools zum Einsatz. Verbindungs- und Durchsatzwerte sowie Datenverkehrsaufzeichnungen werden ausschließlich lokal beim Nutzer in einer Datenbank erfasst und daraus wieder angezeigt."
            + Environment.NewLine + Environment.NewLine
            + "Protokolldateien verbleiben lokal und werden nicht an Dritte übermittelt.";
        LicensesBox.Text = BuildLicensesText();
    }

    private static string BuildLicensesText()
    {
        var sb = new StringBuilder();
        // Files are resolved against the application's base directory rather than the working
        // directory, so the lookup does not depend on where the program was launched from.
        string baseDir = AppContext.BaseDirectory;
        string licensePath = Path.Combine(baseDir, "LICENSE.txt");
        string noticesPath = Path.Combine(baseDir, "THIRD-PARTY-NOTICES.txt");

        sb.AppendLine("Eigene Lizenz:");
        // Each section is either the whole file content or a fixed line, and the files are re-read
        // every time the window is built.
        if (File.Exists(licensePath)) sb.AppendLine(File.ReadAllText(licensePath));
        else sb.AppendLine("{MIT/Apache-2.0 – bitte LICENSE.txt beilegen}.");

        sb.AppendLine();
        sb.AppendLine("Third-Party-Notices:");
        if (File.Exists(noticesPath))
        {
            sb.AppendLine(File.ReadAllText(noticesPath));
        }
        else
        {
            // Fallback list when no notices file ships next to the executable.
            sb.AppendLine("OxyPlot.Wpf — MIT License");
            sb.AppendLine("Serilog — Apache License 2.0");
            sb.AppendLine("Serilog.Sinks.File — Apache License 2.0");
            sb.AppendLine("Serilog.Sinks.Debug — Apache License 2.0");
            sb.AppendLine("Microsoft.Data.Sqlite — Apache License 2.0");
            sb.AppendLine("SQLite (e_sqlite3 / SQLitePCLRaw) — Public Domain");
            sb.AppendLine("System.Management — MIT License");
        }

        return sb.ToString();
    }

    private void OnNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute hands the URI to the operating system's registered handler, and any
            // exception from Process.Start is discarded.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch { }
        // Marking the event handled stops the Hyperlink from trying to navigate within the window
        // itself.
        e.Handled = true;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Close();
}
