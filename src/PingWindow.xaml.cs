/*
 * Shows a two-language info dialog about a ping test, with a link that opens in the default
 * browser. Every text property picks German or English through IsDe, which reads the configured
 * language on each access. The window sets itself as its data context so bindings can reach these
 * properties and LinkUri. The link handler starts the browser, and the close button closes the
 * window.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media.Effects;
using System.Windows.Navigation;

namespace HighspeedMonitor;

public partial class PingWindow : Window
{
    public string TitleText => IsDe ? "Ping-Analyse" : "Ping analysis";
    public string HeadlineText => IsDe ? "PING-Analyse durchführen" : "Run a PING analysis";
    public string Body1Text => IsDe
        ? "Analysieren Sie auch die Latenz Ihres Internetanschlusses. Das Pingtest-Tool zeigt die durchschnittliche Reaktionszeit (Ping). Auf Wunsch kann IPv4 oder IPv6 getrennt geprüft werden; es lässt sich festlegen, welches Protokoll zum Einsatz kommt. Mehrere Messungen werden automatisch durchgeführt und in einem Graphen geplottet."
        : "Also analyze the latency of your internet connection. The ping test shows the average response time (ping). You can optionally test IPv4 or IPv6 separately by enforcing the desired protocol. Multiple measurements run automatically and are plotted in a chart.";
    public string Body2Text => IsDe
        ? "Mit dem PING-Test prüfen Sie, ob Ihre Verbindung bei der Reaktionszeit schnell genug ist und innerhalb üblicher Werte liegt. Für latenzkritische Anwendungen lassen sich mögliche Flaschenhälse identifizieren."
        : "The PING test verifies whether your connection’s response time is fast enough and within common ranges. It helps identify potential bottlenecks for latency-sensitive applications.";
    public string LinkText => IsDe ? "hier geht es zum PING-Test (extern im Browser)" : "go to the PING test (opens in browser)";
    public string CloseText => IsDe ? "Schließen" : "Close";
    public Uri LinkUri { get; } = new("https://www.latency-check.example/pingtest/pingtest.php");

    /// <summary>
    /// If the settings object is null, German is used; any language code starting with "de" in any
    /// casing, such as "de-AT", counts as German.
    /// </summary>
    private static bool IsDe =>
        (ProgramState.Settings?.Language ?? "de")
            .StartsWith("de", StringComparison.OrdinalIgnoreCase);

    public PingWindow()
    {
        InitializeComponent();
        DataContext = this;
    }

    private void OnNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute passes the address to the shell, which opens it in the default
            // browser; if starting fails, the error is swallowed.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch { }
        // Marking the event handled stops WPF's own navigation, even when starting the browser
        // failed.
        e.Handled = true;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Close();
}
