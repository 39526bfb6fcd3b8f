/*
 * Runs a tray-resident WPF monitor that samples one network adapter's byte counters every second
 * and turns the deltas into live bit rates for an overlay, a statistics window and a taskbar
 * layer. Those deltas are also summed and written to a SQLite-backed store once a minute. Several
 * System.Timers timers drive the work on thread-pool threads: sampling, a watchdog, usage and
 * forecast refresh, fullscreen hiding and periodic compaction. Every database call goes through
 * one lock, and every window update is marshalled to the dispatcher. OnStartup must set up paths,
 * logging and the database before the timers start. Adapter changes, restore and exit reset or
 * flush the shared counters and the sampling flag in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using Microsoft.Data.Sqlite;
using Serilog;
using Serilog.Events;
using Timer = System.Timers.Timer;

namespace HighspeedMonitor
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// The tray icon is created in OnStartup and used without null checks afterwards, so most
        /// members assume startup has finished.
        /// </summary>
        private NotifyIcon? _tray;
        /// <summary>
        /// System.Timers timers raise Elapsed on thread-pool threads, so their handlers must not
        /// touch WPF windows directly and instead go through the dispatcher.
        /// </summary>
        private Timer? _poll, _watch, _usageTimer;
        /// <summary>
        /// Null when no adapter matched during the last rebind; sampling then does nothing and the
        /// watchdog stays quiet.
        /// </summary>
        private NetworkInterface? _nic;
        private string _ifId = ""; // currently bound adapter id (for forecast)

        /// <summary>
        /// Raw counter readings and their time from the previous sample, used as the baseline for
        /// the next delta.
        /// </summary>
        private long _lastRx, _lastTx;
        /// <summary>
        /// _lastPersistMinute marks when accumulated bytes were last written, which gives the
        /// 60-second persistence cadence in SampleOnce.
        /// </summary>
        private DateTime _lastT, _lastPersistMinute;
        /// <summary>
        /// Bytes counted since the last database write. They are updated with Interlocked from the
        /// sampler and read or drained by the usage refresh, the exit flush and the minute write.
        /// </summary>
        private long _accRx = 0, _accTx = 0;
        private DataStore? _db;
        private readonly object _dbSync = new();           // Schutz für gemeinsame DB-Connection
        private OverlayWindow? _overlay;
        private StatsWindow? _stats;
        private TrafficStatsWindow? _trafficStats;   // traffic report
        private TaskbarRatesHost? _taskbarRates;

        /// <summary>
        /// The flag is acquired with Interlocked.Exchange(…, 1): a previous value of 1 means
        /// another caller owns it. SampleOnce skips the tick in that case, while AfterAdapterRebind
        /// spins until it can take the flag.
        /// </summary>
        private int _sampling = 0;              // 0=idle, 1=sampling (atomar)
        /// <summary>
        /// Wall-clock time of the last completed sample, written by SampleOnce and compared by the
        /// watchdog against a 10-second limit.
        /// </summary>
        private DateTime _lastTickUtc;
        /// <summary>
        /// Set inside the dispatched UI update, so it only advances when the dispatcher is actually
        /// processing work; the watchdog allows 15 seconds.
        /// </summary>
        private DateTime _lastUiTickUtc;

        private int _lastCapWarn = 0;       // zuletzt gemeldete Warn-Schwelle im aktuellen Zyklus
        private DateTime _capCycleStartUtc = DateTime.MinValue; // merkt eine neue Abrechnungsperiode

        // Fullscreen detection: when a fullscreen app is foreground, hide
        // overlays (and restore them when the user returns to the desktop).
        private Timer? _fullscreenTimer;
        /// <summary>
        /// Set on the timer thread before the hide is dispatched, so the next 2-second tick does
        /// not hide again while the first hide is still queued.
        /// </summary>
        private bool _hiddenByFullscreen;
        /// <summary>
        /// Remembers whether the overlay was showing before a fullscreen hide, so the restore does
        /// not pop up an overlay the user had closed.
        /// </summary>
        private bool _overlayWasVisibleBeforeFullscreen;

        // DB must never run unbounded (one sample per minute per adapter).
        private Timer? _compactTimer;
        private AboutWindow? _about;
        private PingWindow? _ping;

        /// <summary>
        /// The Global prefix puts the mutex in the machine-wide namespace, so instances in
        /// different sessions also see each other.
        /// </summary>
        private const string MutexName = @"Global\HighspeedMonitor_SingleInstance";
        // Event fuer "zweiter Start - bitte in den Vordergrund". Der laufende Prozess
        // erkennt Set und fuehrt BringToForeground() im Dispatcher-Thread aus.
        private const string ShowEventName = @"Global\HighspeedMonitor_ShowExisting";
        /// <summary>
        /// Held in a static field for the process lifetime; the first instance owns the mutex, and
        /// later instances see it as already existing.
        /// </summary>
        private static Mutex? _singleMutex;
        private static EventWaitHandle? _showEvent;

        /// <summary>
        /// Order matters here: helper-mode arguments and the single-instance check exit before any
        /// window, log or database is touched. Logging is set up before the autostart handling so
        /// its warnings are recorded. The database is checked and opened before the tray menu and
        /// timers can use it.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            // Installer helper mode: either flag writes the autostart choice to the system and
            // settings, then exits without showing any UI. If both are given, "--set-autostart"
            // wins because setAutostart is the value applied.
            var setAutostart = e.Args?.Any(a => string.Equals(a, "--set-autostart", StringComparison.OrdinalIgnoreCase)) == true;
            var noAutostart  = e.Args?.Any(a => string.Equals(a, "--no-autostart",  StringComparison.OrdinalIgnoreCase)) == true;
            if (setAutostart || noAutostart)
            {
                // Kurzer Helferlauf für den Installer.
                try
                {
                    AutoStart.SetEnabled(setAutostart);
                    var st = AppSettings.Load();
                    st.AutoStart = setAutostart;
                    st.AutostartInitialized = true;
                    st.Save();
                }
                catch { /* egal – Programm wird trotzdem beendet */ }
                Shutdown();
                return;
            }

            // Single-Instance-Guard: läuft bereits eine Instanz, wird sie über das
            // Event in den Vordergrund geholt und dieser Start beendet.
            _singleMutex = new Mutex(initiallyOwned: true, MutexName, out var created);
            // Every instance opens the same named auto-reset event; a later instance only sets it,
            // and the first instance's listener thread wakes once per Set.
            _showEvent   = new EventWaitHandle(initialState: false, EventResetMode.AutoReset, ShowEventName);
            // created is false when another process already holds the mutex, so this start only
            // signals the event and exits.
            if (!created)
            {
                try { _showEvent.Set(); } catch { }
                Shutdown();
                return;
            }

            // Makes relative paths resolve against the executable folder even when started by
            // autostart with another working directory.
            try { Directory.SetCurrentDirectory(AppContext.BaseDirectory); } catch { }

            // Beobachter für weitere Starts. BringToForeground() läuft im Dispatcher-Thread.
            {
                // Blocks on the event forever and hops to the UI thread for each wake-up. As a
                // background thread it does not keep the process alive at shutdown.
                var t = new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            _showEvent.WaitOne();
                            Dispatcher.Invoke(BringToForeground);
                        }
                    }
                    catch { }
                })
                { IsBackground = true };
                t.Start();
            }

            base.OnStartup(e);

            // Settings are loaded into a shared static before any window or menu reads them, and
            // culture is applied first so every I18n lookup after this sees the chosen language.
            ProgramState.Settings = AppSettings.Load();
            ProgramState.Settings.ApplyCulture(); // I18n früh verfügbar machen
            // A blank author name is replaced with a fixed default and saved once, so later starts
            // skip this.
            if (string.IsNullOrWhiteSpace(ProgramState.Settings.AuthorName))
            {
                ProgramState.Settings.AuthorName = "Jordan Example";
                ProgramState.Settings.Save();
            }

            // Logger first, so the autostart warning below is written.
            InitializeAppDataPaths();
            Directory.CreateDirectory(_logDir);
            // Writes daily rolling files, keeps seven, and limits each to 1 GiB. shared: true lets
            // more than one process write to the same log file. The second sink mirrors output to
            // the debugger.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(Path.Combine(_logDir, "highspeedmonitor-.log"), LogEventLevel.Verbose, "{Timestamp:HH:mm:ss.fff} [{Level:u3}] {Message:lj} {Exception}{NewLine}",
                               fileSizeLimitBytes: 1_073_741_824,
                               shared: true,
                               rollingInterval: RollingInterval.Day, retainedFileCountLimit: 7)
                .WriteTo.Debug(LogEventLevel.Verbose, "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();

            // Autostart nur einmalig initialisieren.
            try
            {
                // The first run applies the saved autostart preference and marks it done. Later
                // runs only re-enable autostart when the setting wants it but the system entry has
                // vanished; they never disable it here.
                if (!ProgramState.Settings.AutostartInitialized)
                {
                    if (ProgramState.Settings.AutoStart)
                        AutoStart.SetEnabled(true);
                    ProgramState.Settings.AutostartInitialized = true;
                    ProgramState.Settings.Save();
                }
                else if (ProgramState.Settings.AutoStart && !AutoStart.IsEnabled())
                    AutoStart.SetEnabled(true);
            }
            catch (Exception ex) { Log.Warning(ex, "Autostart-Initialisierung"); }

            // Unhandled dispatcher exceptions are logged and marked handled, so a fault in a UI
            // callback does not end the tray process. Unobserved task exceptions are also marked
            // observed.
            AppDomain.CurrentDomain.UnhandledException += (s, ev) =>
                Log.Fatal(ev.ExceptionObject as Exception, "AppDomain.UnhandledException");
            DispatcherUnhandledException += (s, ev) =>
            {
                Log.Error(ev.Exception, "DispatcherUnhandledException");
                ev.Handled = true;
            };
            TaskScheduler.UnobservedTaskException += (s, ev) =>
            {
                Log.Error(ev.Exception, "TaskScheduler.Unobserved");
                ev.SetObserved();
            };

            Log.Information("Startup");

            // Must run before the DataStore is created, because it may move a corrupt file aside
            // and recreate the database with WAL journaling.
            EnsureDatabaseHealthy();
            _db = new DataStore(_connString);

            // This first menu is built before any overlay exists; it is rebuilt at the end of
            // startup so the show/hide label matches the overlay.
            _tray = new NotifyIcon
            {
                Visible = true,
                Text = "HighspeedMonitor",
                ContextMenuStrip = BuildMenu()
            };

            // Tray icon: Assets/App.ico, otherwise the host exe icon, on error the system default.
            var icoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "App.ico");
            // An icon load failure falls back to the generic system application icon, so the tray
            // entry is never left without an image.
            try
            {
                if (File.Exists(icoPath)) _tray.Icon = new Icon(icoPath);
                else _tray.Icon = Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule?.FileName ?? "");
            }
            catch { _tray.Icon = SystemIcons.Application; }

            // Both availability and address changes trigger a full adapter rebind on the UI
            // thread.
            NetworkChange.NetworkAvailabilityChanged += OnNetChanged;
            NetworkChange.NetworkAddressChanged += OnNetChanged;
            RebindAdapter();

            // Starts the rate baseline and the minute counter from now, so the first database
            // write happens about 60 seconds after startup.
            _lastT = DateTime.UtcNow;
            _lastPersistMinute = _lastT;

            // AutoReset ticks can overlap when a sample takes longer than a second; the _sampling
            // flag in SampleOnce drops the overlapping tick instead of running two.
            _poll = new Timer(1000) { AutoReset = true };
            _poll.Elapsed += (_, __) => SampleOnce();
            _poll.Start();

            // Watchdog: restarts the poller if the sample loop (_lastTickUtc)
            // or the UI updates (_lastUiTickUtc) fall behind wall-clock time.
            _lastTickUtc = DateTime.UtcNow;
            _lastUiTickUtc = _lastTickUtc;
            // Every 5 seconds the watchdog queues a taskbar reposition and checks both lags. For
            // example, if the last sample finished 12 s ago, sampleLag is 12 > 10 and the poll
            // timer is stopped and started again.
            _watch = new Timer(5000) { AutoReset = true };
            _watch.Elapsed += (_, __) =>
            {
                try
                {
                    var now = DateTime.UtcNow;
                    var sampleLag = (now - _lastTickUtc).TotalSeconds;
                    var uiLag = (now - _lastUiTickUtc).TotalSeconds;

                    // Self-healing: reposition the taskbar layer window every 5 s on the dispatcher.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try { _taskbarRates?.Reposition(); }
                        catch (Exception ex) { Log.Warning(ex, "Watchdog Reposition"); }
                    }));

                    // Without an adapter SampleOnce returns before updating _lastTickUtc, so the
                    // lag would grow forever; the _nic check keeps the watchdog from restarting
                    // the timer every 5 seconds.
                    if (_nic != null && (sampleLag > 10 || uiLag > 15))   // with no adapter nothing is sampled
                    {
                        Log.Warning("Watchdog: lag sample={SampleLag:F1}s ui={UiLag:F1}s → restart poll", sampleLag, uiLag);
                        try { _poll?.Stop(); _poll?.Start(); }
                        catch (Exception ex) { Log.Error(ex, "Watchdog restart failed"); }
                    }
                }
                catch (Exception ex) { Log.Error(ex, "Watchdog tick failed"); }
            };
            _watch.Start();

            // Usage figures are refreshed on their own timer, independent of the rate sampling.
            _usageTimer = new Timer(4000) { AutoReset = true };
            _usageTimer.Elapsed += (_, __) =>
            {
                RefreshUsageNow();
                RefreshForecastNow();
            };
            _usageTimer.Start();

            // The overlay and taskbar layer are created before the final menu rebuild and the
            // first usage refresh, so those calls find the windows.
            ShowOverlay();
            ApplyTaskbarToggle();
            RefreshUsageNow();
            RefreshForecastNow();

            _tray.ContextMenuStrip = BuildMenu();

            // Fullscreen-Ausblenden: prüft alle 2 s, ob eine Vollbild-App aktiv ist
            _fullscreenTimer = new Timer(2000) { AutoReset = true };
            _fullscreenTimer.Elapsed += (_, __) => CheckFullscreenState();
            _fullscreenTimer.Start();

            // Datenbank-Verdichtung, damit sie nicht unbegrenzt wächst
            // (eine Zeile pro Minute pro Adapter). Alles, was älter als 90 Tage ist,
            // wird pro Stunde zu einer Zeile zusammengefasst, alles, was älter als ein Jahr ist,
            // pro Tag. 12-Stunden-Intervall + einmalige Ausführung 90 s nach dem Start.
            _compactTimer = new Timer(TimeSpan.FromHours(12).TotalMilliseconds) { AutoReset = true };
            _compactTimer.Elapsed += (_, __) => RunCompaction();
            _compactTimer.Start();
            Task.Run(async () => { await Task.Delay(TimeSpan.FromSeconds(90)); RunCompaction(); });
        }

        // Prüft, ob ein Vollbild-Programm aktiv ist und blendet ggf. Overlay/Taskleiste aus
        private void CheckFullscreenState()
        {
            // Runs on the timer thread and only reads and flips the flag there; all window work is
            // queued to the dispatcher.
            try
            {
                // When the option is off, any hide done while it was on is undone at once instead
                // of waiting for the fullscreen app to close.
                if (!ProgramState.Settings.HideOnFullscreen)
                {
                    // Wenn die Option ausgeschaltet wird, Overlay/Taskleiste wieder anzeigen
                    if (_hiddenByFullscreen)
                        RestoreAfterFullscreen();
                    return;
                }

                // Only the two state changes act: hide on entering fullscreen and restore on
                // leaving. Repeated ticks in the same state do nothing.
                bool fs = FullscreenDetector.IsFullscreenAppActive();

                if (fs && !_hiddenByFullscreen)
                {
                    _hiddenByFullscreen = true;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The overlay's visibility is captured on the dispatcher, at hide time, so
                        // the restore can tell whether to show it again.
                        _overlayWasVisibleBeforeFullscreen = _overlay?.IsVisible == true;
                        if (_overlayWasVisibleBeforeFullscreen) _overlay?.Hide();
                        try { _taskbarRates?.Hide(); } catch { }
                    }));
                    Log.Information("Vollbild erkannt – Overlay/Taskleiste ausgeblendet");
                }
                else if (!fs && _hiddenByFullscreen)
                {
                    RestoreAfterFullscreen();
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "CheckFullscreenState");
            }
        }

        /// <summary>
        /// Clears the flag immediately. The taskbar layer is restored through the settings-driven
        /// toggle rather than a plain Show, so it stays hidden if the user turned it off meanwhile.
        /// The tray menu is rebuilt so the overlay label is correct.
        /// </summary>
        private void RestoreAfterFullscreen()
        {
            _hiddenByFullscreen = false;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_overlayWasVisibleBeforeFullscreen) ShowOverlay();
                ApplyTaskbarToggle();
                RefreshTrayMenu();
            }));
            Log.Information("Vollbild beendet – Anzeigen wiederhergestellt");
        }

        // Samples verdichten, damit die Datenbank nicht unbegrenzt wächst
        private void RunCompaction()
        {
            // Holds the shared DB lock for the whole compaction, so sampling writes and UI queries
            // wait until it finishes. The current time and the 90 and 365 thresholds are passed to
            // the store; a positive return is logged as the number of saved rows.
            try
            {
                long saved;
                lock (_dbSync)
                {
                    saved = _db!.CompactOldSamples(DateTime.UtcNow, 90, 365);
                }
                if (saved > 0) Log.Information("DB-Verdichtung: {Saved} Zeilen eingespart", saved);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "RunCompaction");
            }
        }

        // Aggregation source for statistics
        private IEnumerable<string> CurrentIds()
        {
            // With aggregation on, every adapter ever recorded in settings is summed. It falls
            // back to the bound adapter only while that list is empty. In both modes an unbound
            // adapter yields an empty sequence, not an empty id.
            if (ProgramState.Settings.AggregateAdapters)
            {
                if (!ProgramState.Settings.KnownAdapters.Any())
                    return string.IsNullOrEmpty(_ifId) ? Enumerable.Empty<string>() : new[] { _ifId };
                return ProgramState.Settings.KnownAdapters.Select(a => a.Id);
            }
            return string.IsNullOrEmpty(_ifId) ? Enumerable.Empty<string>() : new[] { _ifId };
        }

        // Daily rollup for the traffic report
        public List<(DateTime Day, long Down, long Up)> GetDailyTraffic(DateTime fromLocalDate, DateTime toLocalDateExclusive)
        {
            // Runs under the DB lock, so the report never reads while the sampler is writing.
            lock (_dbSync) return _db!.GetDailyTotals(CurrentIds(), fromLocalDate, toLocalDateExclusive);
        }

        // DB Backup (called from the traffic report)
        public void BackupDatabase(string targetPath)
        {
            // The backup is taken under the DB lock, so no sample insert happens during the copy.
            lock (_dbSync) _db!.BackupTo(targetPath);
            Log.Information("DB-Backup erstellt: {Path}", targetPath);
        }

        // adapters present in the DB that are NOT a known or present local interface.
        // They are leftovers from other machines or interface-id changes after reinstall;
        // the UI offers remapping them on to the current active adapter (so old data is not lost).
        public List<string> GetForeignAdapterIdsInDb()
        {
            // Case-insensitive comparison, so the same adapter id in different letter case is not
            // reported as foreign.
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(_ifId)) known.Add(_ifId);
            foreach (var a in ProgramState.Settings.KnownAdapters)
                if (!string.IsNullOrEmpty(a.Id)) known.Add(a.Id);
            // Enumeration errors are only logged, so the known set may be smaller and more ids may
            // come back as foreign.
            try { foreach (var n in NetworkInterface.GetAllNetworkInterfaces()) if (!string.IsNullOrEmpty(n.Id)) known.Add(n.Id); }
            catch (Exception ex) { Log.Warning(ex, "GetForeignAdapterIdsInDb: NIC-Enumeration"); }

            List<string> all;
            lock (_dbSync) all = _db!.GetDistinctAdapterIds();
            // Returns ids stored in the database that match neither the bound adapter, the known
            // adapters in settings, nor any interface present now.
            return all.Where(id => !known.Contains(id)).ToList();
        }

        // preferred target for remapping foreign DB adapters onto the current active
        // adapter; falls back to the first known adapter from settings.
        public string GetRemapTargetAdapterId()
        {
            // Returns an empty string when nothing is bound and no adapter is known; callers must
            // handle that case.
            if (!string.IsNullOrEmpty(_ifId)) return _ifId;
            return ProgramState.Settings.KnownAdapters.FirstOrDefault()?.Id ?? string.Empty;
        }

        public int RemapAdapterIds(IReadOnlyList<string> foreignIds, string targetId)
        {
            // The mapping itself runs inside the store, under the shared DB lock; the returned
            // count comes from there.
            lock (_dbSync) return _db!.RemapAdapterIds(foreignIds, targetId);
        }

        // DB restore (called from the traffic report)
        public void RestoreDatabase(string sourcePath)
        {
            // throws a readable exception if the file is not a HighspeedMonitor DB
            DataStore.ValidateDatabaseFile(sourcePath);
            // Stop the poller before replacing the DB and restart it afterwards,
            // otherwise the old connection remains active.
            try { _poll?.Stop(); } catch { }
            // Both timers that query the database are stopped first, so nothing touches the old
            // connection while it is replaced.
            try { _usageTimer?.Stop(); } catch { }
            lock (_dbSync)
            {
                try
                {
                    // Disposing the store and clearing the SQLite pool releases the file handles;
                    // otherwise copying over the file could fail or leave a pooled connection open
                    // on old data.
                    _db!.Dispose();
                    SqliteConnection.ClearAllPools();
                    if (File.Exists(_dbPath))
                    {
                        // A timestamped copy of the current database is kept before it is
                        // overwritten; overwrite: false makes a name collision throw instead of
                        // replacing an earlier copy.
                        var bak = _dbPath + ".bak_" + DateTime.Now.ToString("yyyyMMddHHmmss");
                        File.Copy(_dbPath, bak, overwrite: false);
                        Log.Information("Sicherheitskopie vor Restore: {Path}", bak);
                    }
                    // The WAL and shared-memory side files belong to the old database; deleting
                    // them keeps SQLite from applying old journal pages to the restored file.
                    try { File.Delete(_dbPath + "-wal"); } catch { }
                    try { File.Delete(_dbPath + "-shm"); } catch { }
                    File.Copy(sourcePath, _dbPath, overwrite: true);
                }
                finally
                {
                    // Reopened in finally, so even a failed copy leaves the app with a working
                    // store and the exception still reaches the caller.
                    _db = new DataStore(_connString);
                }
            }
            // Timers restart only after a successful restore; if the copy threw, the exception
            // leaves this method before this point.
            try { _poll?.Start(); } catch { }
            try { _usageTimer?.Start(); } catch { }
            // re-evaluate the monthly cycle and usage alarms with the restored data
            _lastCapWarn = 0;
            // Setting the cycle start to MinValue makes the next alarm check see a new cycle,
            // which clears the overlay alarm and re-evaluates every threshold against the restored
            // totals.
            _capCycleStartUtc = DateTime.MinValue;
            RefreshUsageNow();
            RefreshForecastNow();
            Log.Information("DB-Restore abgeschlossen: {Path}", sourcePath);
        }

        /// <summary>
        /// Timers are stopped before the flush, so no sample can drain or add to the accumulators
        /// while they are written. The database is closed after the flush and the log last, so
        /// flush errors are still logged.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            try { _poll?.Stop(); } catch { }
            try { _watch?.Stop(); } catch { }
            try { _usageTimer?.Stop(); } catch { }
            try { _fullscreenTimer?.Stop(); } catch { }
            try { _compactTimer?.Stop(); } catch { }
            try { _taskbarRates?.Dispose(); } catch { }
            try
            {
                if (_tray != null)
                {
                    _tray.Visible = false;
                    _tray.Dispose();
                }
            }
            catch { }

            // Final flush: persist pending accumulated traffic so nothing is lost on exit.
            try
            {
                // Exchange takes and zeroes the pending bytes in one step. A row is written only
                // if there is traffic and a bound adapter id to attach it to.
                var prx = Interlocked.Exchange(ref _accRx, 0);
                var ptx = Interlocked.Exchange(ref _accTx, 0);
                if ((prx > 0 || ptx > 0) && !string.IsNullOrEmpty(_ifId))
                    lock (_dbSync) _db?.InsertSample(DateTime.UtcNow, _ifId, prx, ptx);
            }
            catch (Exception ex) { try { Log.Warning(ex, "OnExit-Flush"); } catch { } }

            try { lock (_dbSync) _db?.Dispose(); } catch { }
            try { Log.CloseAndFlush(); } catch { }
            base.OnExit(e);
        }

        /// <summary>
        /// Rebuilds everything that caches translated text or theme colours after the settings
        /// dialog closes: tray menu, overlay sections and title, stats labels and plot. It then
        /// re-pushes usage and forecast so their text is reformatted in the new language.
        /// </summary>
        private void ForceLanguageRefresh()
        {
            try
            {
                // re-brand the tray
                RefreshTrayMenu();

                _overlay?.ApplySections();
                _overlay?.UpdateTrafficTitle();
                RefreshUsageNow();

                _stats?.ApplyLanguage();
                _stats?.ApplyPlotAppearance();   // redraw graph with new grid/theme colours
                RefreshForecastNow();

                _overlay?.InvalidateVisual();
                _overlay?.UpdateLayout();
                _stats?.InvalidateVisual();
                _stats?.UpdateLayout();
            }
            catch { }
        }

        // taskbar layer manager: open on demand with current settings
        private void ApplyTaskbarToggle()
        {
            // When enabled, the host is created once and reused. Reposition only runs if Show
            // reports success. When disabled, the host is hidden, disposed and dropped, so the
            // next enable builds a fresh one.
            if (ProgramState.Settings.ShowTaskbarRates)
            {
                if (_taskbarRates == null) _taskbarRates = new TaskbarRatesHost();
                if (_taskbarRates.Show())
                    _taskbarRates.Reposition();
                return;
            }
            try { _taskbarRates?.Hide(); } catch { }
            try { _taskbarRates?.Dispose(); } catch { }
            _taskbarRates = null;
        }

        private void ToggleTaskbarRates(bool _force) => ApplyTaskbarToggle();

        /// <summary>
        /// Returns quietly without a bound adapter or store. Errors are swallowed because this runs
        /// from timers every 4 seconds.
        /// </summary>
        private void RefreshUsageNow()
        {
            try
            {
                if (string.IsNullOrEmpty(_ifId) || _db == null) return;
                var now = DateTime.UtcNow;
                (double day, double last7, double last30, double yesterday) usage;
                (long rx, long tx) total;
                lock (_dbSync)
                {
                    // Both queries share one lock span, so the day, week and month figures and the
                    // rx/tx totals come from the same database state.
                    usage = _db.GetUsageGiB(_ifId, now);
                    total = _db.GetTotalBytes(_ifId);
                }
                // Fold accumulated, not yet persisted bytes into today's/last7/last30 values so the label updates even between DB writes
                var accRx = Interlocked.Read(ref _accRx);
                var accTx = Interlocked.Read(ref _accTx);
                // Unflushed bytes are added to day, 7-day and 30-day figures but not to yesterday.
                // For example, 0.5 GiB stored today plus 268,435,456 pending bytes shows 0.75 GiB.
                var accGiB = (accRx + accTx) / (1024.0 * 1024.0 * 1024.0);
                double day = usage.day + accGiB;
                double last7 = usage.last7 + accGiB;
                double last30 = usage.last30 + accGiB;
                // The totals are used only for the rx/tx percentage split; a zero total skips the
                // split and avoids dividing by zero.
                double totalBytes = total.rx + total.tx;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _overlay?.UpdateUsage(day, last7, last30, usage.yesterday, GetConnType());
                    if (totalBytes > 0) _stats?.SetTrafficSplit(total.rx * 100.0 / totalBytes, total.tx * 100.0 / totalBytes);
                    _stats?.UpdateUsage(day, last7, last30, usage.yesterday, GetConnType());
                }));
            }
            catch { }
        }

        // Refresh cap forecast independently from network rates.
        private void RefreshForecastNow()
        {
            try
            {
                // The forecast only shows in the statistics window, so nothing is computed until
                // it exists.
                if (_stats == null || _db == null) return;
                var nowUtc = DateTime.UtcNow;
                var ids = CurrentIds();
                // An empty id set clears the forecast text instead of querying with no adapters.
                if (!ids.Any())
                {
                    Dispatcher.BeginInvoke(new Action(() => _stats?.SetQuotaForecast(string.Empty)));
                    return;
                }
                // Pending bytes are only added when the bound adapter is one of the ids summed,
                // because the accumulator counts only that adapter.
                var (usedGiB, capGiB, _, capRemain) = GetCapState(nowUtc, ids);
                // add accumulated bytes that have not been flushed to DB yet
                if (!string.IsNullOrEmpty(_ifId) && ids.Contains(_ifId))
                {
                    var accRx = Interlocked.Read(ref _accRx);
                    var accTx = Interlocked.Read(ref _accTx);
                    usedGiB += (accRx + accTx) / (1024.0 * 1024.0 * 1024.0);
                }
                var cycleStart = ProgramState.Settings.GetCurrentCycleStartUtc(nowUtc);
                // Elapsed cycle time has a floor of one hour. Without it a fresh cycle would
                // divide by nearly zero: 0.5 GiB used 6 minutes in gives 12 GiB/day instead of
                // 120.
                var daysSinceCycle = Math.Max((nowUtc - cycleStart).TotalDays, 1.0 / 24.0);
                var pace = usedGiB / daysSinceCycle;
                UpdateForecast(nowUtc, capGiB, capRemain, pace);
            }
            catch { }
        }

        /// <summary>
        /// Runs on the dispatcher when a second instance signals. It prefers MainWindow, otherwise
        /// uses the first entry in the window collection; with no windows at all it does nothing.
        /// </summary>
        private void BringToForeground()
        {
            if (MainWindow != null)
            {
                if (!MainWindow.IsVisible) MainWindow.Show();
                // Topmost kurz setzen, damit Activate() das Fenster nach vorne bringt;
                // danach wird der alte Wert wiederhergestellt.
                var wasTopmost = MainWindow.Topmost;
                // Briefly setting Topmost lets Activate bring the window above others. The old
                // value is put back, so a normally non-topmost window does not stay pinned.
                MainWindow.Topmost = true;
                MainWindow.Activate();
                MainWindow.Focus();
                MainWindow.Topmost = wasTopmost;
                TryFlashTaskbar(MainWindow);
                return;
            }

            foreach (Window w in Windows)
            {
                if (!w.IsVisible) w.Show();
                var wasTopmost = w.Topmost;
                w.Topmost = true;
                w.Activate();
                w.Focus();
                w.Topmost = wasTopmost;
                TryFlashTaskbar(w);
                break;
            }
        }

        /// <summary>
        /// Win32 FlashWindowEx, used only to draw attention to the taskbar button.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        /// <summary>
        /// Flags value 2 flashes only the taskbar button, twice; a zero timeout uses the system
        /// cursor blink rate. Failures are ignored, because the window is already activated.
        /// </summary>
        private static void TryFlashTaskbar(Window w)
        {
            try
            {
                var hwnd = new WindowInteropHelper(w).Handle;
                var info = new FLASHWINFO
                {
                    cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<FLASHWINFO>(),
                    hwnd = hwnd,
                    dwFlags = 2 /*FLASHW_TRAY*/,
                    uCount = 2,
                    dwTimeout = 0
                };
                FlashWindowEx(ref info);
            }
            catch { }
        }

        // HWND and WPF source valid? WPF window objects remain after WM_DESTROY
        // until GC; Hide+Show must not be used on such a window.
        private static bool IsWindowReusable(Window? w) => w != null && PresentationSource.FromVisual(w) != null;

        /// <summary>
        /// Recreates the overlay when it is missing or its native window is gone. Closing is
        /// cancelled and turned into Hide, so the same instance is reused, and the tray menu is
        /// rebuilt so its show/hide label flips.
        /// </summary>
        private void EnsureOverlayWindow()
        {
            if (_overlay == null || !IsWindowReusable(_overlay))
            {
                _overlay = new OverlayWindow();
                _overlay.Closing += (s, e) => { e.Cancel = true; (s as Window)?.Hide(); RefreshTrayMenu(); };
            }
        }

        /// <summary>
        /// Show comes before the layout calls, so sections and placement are applied to a window
        /// that has a native handle. Topmost is set again each time.
        /// </summary>
        private void ShowOverlay()
        {
            EnsureOverlayWindow();
            var o = _overlay;
            if (o == null) return;
            o.Show();
            o.Topmost = true;
            o.ApplySections();
            o.PlaceOverlay();
            o.SetConnType(GetConnType());
        }

        /// <summary>
        /// A new statistics window is seeded with today's maximum and average rates from the
        /// database, so reopening it or restarting the app does not start today's figures from
        /// zero.
        /// </summary>
        private void EnsureStatsWindow()
        {
            if (_stats == null || !IsWindowReusable(_stats))
            {
                _stats = new StatsWindow();

                // Initialize today stats in window from DB (avoid restart reset)
                var now = DateTime.UtcNow;
                // Without a bound adapter no seed is loaded, and the window starts empty.
                if (!string.IsNullOrEmpty(_ifId))
                {
                    (double maxRx, double maxTx, double avgRx, double avgTx, int samples) stats;
                    lock (_dbSync)
                    {
                        stats = _db!.GetTodayRateStats(_ifId, now);
                    }
                    _stats.SeedTodayStats(stats.maxRx, stats.maxTx, stats.avgRx, stats.avgTx, stats.samples);
                }

                // Closing only hides the window, so the seeded stats and the live plot survive
                // until the process exits.
                _stats.Closing += (s, e) => { e.Cancel = true; (s as Window)?.Hide(); };
                RefreshForecastNow();
            }
        }

        // Traffic report (cumulative usage per adapter, daily chart).
        public void OpenTrafficStats()
        {
            // Invoke makes the call safe from any thread; the tray menu already calls this on the
            // dispatcher, so the nested Invoke runs inline.
            Dispatcher.Invoke(() =>
            {
                // Closing is cancelled and turned into Hide, so the same report window is reused
                // until its native window is gone.
                if (_trafficStats == null || !IsWindowReusable(_trafficStats))
                {
                    _trafficStats = new TrafficStatsWindow();
                    _trafficStats.Closing += (s, e) => { e.Cancel = true; (s as Window)?.Hide(); };
                }
                _trafficStats.ReloadData();          // always reload so period switches refresh
                if (!_trafficStats.IsVisible) _trafficStats.Show();
                _trafficStats.Activate();
            });
        }

        public void OpenStatistics()
        {
            // Same window as ShowStats, but it also refreshes the forecast on every open, so the
            // figures are current without waiting for the next 4-second tick.
            Dispatcher.Invoke(() =>
            {
                EnsureStatsWindow();
                if (_stats != null)
                {
                    if (!_stats.IsVisible) _stats.Show();
                    RefreshForecastNow();  // refresh quota figures on every (re)open
                    _stats.Activate();
                }
            });
        }

        // ---------------- Adapter scan / selection ----------------
        private static bool IsPhysicalRelevant(NetworkInterface n)
        {
            // Loopback and tunnel types are excluded outright. Then both lowercased name and
            // description are matched against fragments as plain substrings, so any adapter whose
            // text contains one of them anywhere is dropped.
            var t = n.NetworkInterfaceType;
            if (t == NetworkInterfaceType.Loopback || t == NetworkInterfaceType.Tunnel) return false;
            string name = (n.Name ?? "").ToLowerInvariant();
            string desc = (n.Description ?? "").ToLowerInvariant();

            string[] bad = { "hyper-v", "vmware", "virtual", "miniport", "bluetooth", "npcap", "tap", "tun",
                             "wan miniport", "pppoe", "pptp", "sstp", "teredo", "isatap",
                             "ras", "bridge", "teaming", "multiplexor", "container", "docker", "wsl" };
            if (bad.Any(k => name.Contains(k) || desc.Contains(k))) return false;

            return true;
        }

        /// <summary>
        /// Adds adapters from two sources to settings but never removes any. Ids already present
        /// are skipped, so repeated rebinds do not create duplicates.
        /// </summary>
        private void RefreshKnownAdapters()
        {
            // The first source is the filtered .NET interface list; only wireless interfaces are
            // labelled WLAN, everything else LAN.
            foreach (var a in NetworkInterface.GetAllNetworkInterfaces()
                                               .Where(IsPhysicalRelevant)
                                               .Select(n => new KnownAdapter
                                               {
                                                   Id = n.Id, Name = n.Name,
                                                   Type = n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "WLAN" : "LAN"
                                               })
                                               .ToList())
            {
                if (!ProgramState.Settings.KnownAdapters.Any(k => k.Id == a.Id))
                    ProgramState.Settings.KnownAdapters.Add(a);
            }
            try
            {
                // The second source is WMI. Only entries marked physical with a non-blank GUID and
                // a connection name (or, failing that, the adapter name) are added. The WLAN label
                // is guessed from words in that name.
                using var wmi = new System.Management.ManagementObjectSearcher(
                                "SELECT GUID, Name, NetConnectionID, PhysicalAdapter FROM Win32_NetworkAdapter");
                foreach (System.Management.ManagementObject o in wmi.Get())
                {
                    bool? phys = (bool?)o["PhysicalAdapter"];
                    if (!phys.GetValueOrDefault()) continue;
                    string guid = o["GUID"] as string ?? "";
                    if (string.IsNullOrWhiteSpace(guid)) continue;
                    string conn = o["NetConnectionID"] as string ?? o["Name"] as string ?? "";
                    if (string.IsNullOrWhiteSpace(conn)) continue;
                    string lower = conn.ToLowerInvariant();
                    string type = lower.Contains("wi-fi") || lower.Contains("wifi") || lower.Contains("wlan") || lower.Contains("wireless") ? "WLAN" : "LAN";
                    if (!ProgramState.Settings.KnownAdapters.Any(k => k.Id == guid))
                        ProgramState.Settings.KnownAdapters.Add(new KnownAdapter
                        {
                            Id = guid, Name = conn, Type = type
                        });
                }
            }
            catch { }
            ProgramState.Settings.Save();
        }

        // Operational-Status + Relevanzfilter.
        private static bool ValidNic(NetworkInterface n)
        {
            // Like IsPhysicalRelevant, but the adapter must also be up.
            return n.OperationalStatus == OperationalStatus.Up
                   && IsPhysicalRelevant(n);
        }

        /// <summary>
        /// Refreshes the known list first, then binds. A selected adapter id wins even if that
        /// adapter is down or absent, which leaves _nic null. In auto mode the fastest up adapter
        /// with a gateway is chosen, otherwise the fastest up adapter at all.
        /// </summary>
        private void RebindAdapter()
        {
            Log.Information("RebindAdapter start (Selected={Sel})", ProgramState.Settings.SelectedAdapterId ?? "auto");
            RefreshKnownAdapters();
            var pool = NetworkInterface.GetAllNetworkInterfaces().Where(IsPhysicalRelevant);
            if (!string.IsNullOrEmpty(ProgramState.Settings.SelectedAdapterId))
            {
                _nic = pool.FirstOrDefault(n => n.Id == ProgramState.Settings.SelectedAdapterId);
                AfterAdapterRebind();
                return;
            }

            _nic = pool.Where(n => n.OperationalStatus == OperationalStatus.Up && n.GetIPProperties().GatewayAddresses.Any())
                        .OrderByDescending(n => n.Speed)
                        .FirstOrDefault()
                ?? pool.Where(n => n.OperationalStatus == OperationalStatus.Up)
                        .OrderByDescending(n => n.Speed)
                        .FirstOrDefault();
            AfterAdapterRebind();
        }

        private void AfterAdapterRebind()
        {
            // Wait out a running sample and keep the sampler off while its state is reset.
            while (Interlocked.Exchange(ref _sampling, 1) == 1) Thread.Sleep(1);
            try
            {
                _ifId = _nic?.Id ?? "";
                // The new adapter's current counters become the baseline, so its first delta
                // covers only traffic after binding. Pending unflushed bytes from the previous
                // adapter are zeroed without being written.
                _lastRx = _nic?.GetIPStatistics().BytesReceived ?? 0;
                _lastTx = _nic?.GetIPStatistics().BytesSent ?? 0;
                _accRx = _accTx = 0;
                _lastT = DateTime.UtcNow;
            }
            finally { Interlocked.Exchange(ref _sampling, 0); }
            Log.Information("Adapter bound: {Name} ({Type})", _nic?.Name ?? "none", GetConnType());
            // Only prepares the balloon title and text; nothing here shows the balloon.
            _tray!.BalloonTipTitle = I18n.T("title");
            _tray.BalloonTipText = _nic != null ? $"Adapter: {_nic.Name} ({GetConnType()})" : "Kein Adapter aktiv";
            _overlay?.SetConnType(GetConnType());
            RefreshUsageNow();
            RefreshForecastNow();
        }

        // Verbrauch in der aktuellen Abrechnungsperiode gegen das Monatslimit:
        // (verbraucht, Limit, Prozent, Rest) in GiB.
        private (double usedGiB, double capGiB, double pct, double remainGiB) GetCapState(DateTime nowUtc, IEnumerable<string> ids)
        {
            // Returns all zeros when cap monitoring is off or no cap is set; callers treat a zero
            // cap as no forecast and no alarms.
            if (!ProgramState.Settings.MonitorCappedPlan || ProgramState.Settings.MonthlyCapGB <= 0)
                return (0, 0, 0, 0);
            var cycleStart = ProgramState.Settings.GetCurrentCycleStartUtc(nowUtc);
            double used;
            lock (_dbSync)
            {
                used = _db!.GetUsageGiBBetween(ids, cycleStart, nowUtc);
            }
            // Settings hold the cap in decimal GB, while usage is in GiB. Dividing by 1.073741824
            // converts it, for example 100 GB → 93.13 GiB; 46.57 GiB used is then 50 %.
            var capGiB = ProgramState.Settings.MonthlyCapGB / 1.073741824;
            var pct = capGiB > 0 ? used / capGiB * 100.0 : 0;
            // Remaining space never goes below zero, even when usage is over the cap.
            var remain = Math.Max(0, capGiB - used);
            return (used, capGiB, pct, remain);
        }

        // Limit-Warnungen — Sprechblase bei den Warnstufen, MessageBox bei 100 %, jeweils einmal pro Tarifzyklus.
        private void MaybeFireCapAlarms(DateTime nowUtc, double percent, double remainGiB)
        {
            // Neuer Zyklus begonnen → Zähler zurücksetzen und ggf. Alarm ausschalten.
            var cycleStart = ProgramState.Settings.GetCurrentCycleStartUtc(nowUtc);
            // The last warned level is reset per billing cycle, so each threshold can fire once
            // per cycle.
            if (cycleStart != _capCycleStartUtc)
            {
                _capCycleStartUtc = cycleStart;
                _lastCapWarn = 0;
                Dispatcher.BeginInvoke(new Action(() => _overlay?.SetLimitAlarm(false)));
            }

            if (!ProgramState.Settings.MonitorCappedPlan || ProgramState.Settings.MonthlyCapGB <= 0)
            {
                Dispatcher.BeginInvoke(new Action(() => _overlay?.SetLimitAlarm(false)));
                return;
            }

            // The user's warning level is clamped to 10–90 and combined with 90 and 100, without
            // duplicates and in ascending order. For example, 80 gives 80, 90, 100, and 95 is
            // clamped to 90, giving 90, 100.
            var warnPct = Math.Clamp(ProgramState.Settings.WarnPercent, 10, 90);
            var thresholds = new[] { warnPct, 90, 100 }.Distinct().OrderBy(x => x).ToArray();

            // Every passed level above the last warned one fires in one pass. Jumping from 0 % to
            // 95 % shows both the 80 and the 90 balloon, and _lastCapWarn ends at 90.
            foreach (var th in thresholds)
            {
                if (_lastCapWarn >= th) continue;
                if (percent < th) continue;

                // At 100 % or more the overlay alarm is set, a modal message box is queued to the
                // dispatcher, and a balloon is shown. Lower levels only show a balloon with the
                // level number.
                if (th >= 100)
                {
                    var limitTitle = I18n.T("cap.limitReached.title");
                    var limitText = I18n.T("cap.limitReached.text");
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _overlay?.SetLimitAlarm(true);
                        try { System.Windows.MessageBox.Show(limitText, limitTitle, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); }
                        catch { }
                    }));
                    _tray!.BalloonTipTitle = limitTitle;
                    _tray.BalloonTipText = limitText;
                    _tray.ShowBalloonTip(3000);
                }
                else
                {
                    _tray!.BalloonTipTitle = I18n.T("cap.warn.title");
                    _tray.BalloonTipText = string.Format(I18n.T("cap.warn.text"), th);
                    _tray.ShowBalloonTip(2500);
                }
                _lastCapWarn = th;
            }

            // Unter 100 % den Limit-Alarm am sichtbaren Overlay zurücknehmen.
            if (percent < 100)
                Dispatcher.BeginInvoke(new Action(() => { if (_overlay != null && _overlay.IsVisible) _overlay.SetLimitAlarm(false); }));
        }

        /// <summary>
        /// Does nothing until the statistics window exists. With no cap it sends an empty line,
        /// which clears the forecast text.
        /// </summary>
        private void UpdateForecast(DateTime nowUtc, double capGiB, double remainGiB, double paceGiBPerDay)
        {
            if (_stats == null) return;
            string line;
            if (!ProgramState.Settings.MonitorCappedPlan || ProgramState.Settings.MonthlyCapGB <= 0 || capGiB <= 0)
            {
                line = string.Empty;
            }
            else
            {
                // Pace has a floor of 0.0001 GiB/day to avoid dividing by zero. For example, 46.57
                // GiB left at 3 GiB/day gives 15.5 days, shown as 15. Non-finite results become 0.
                var daysToCap = remainGiB / Math.Max(paceGiBPerDay, 0.0001);
                if (double.IsInfinity(daysToCap) || double.IsNaN(daysToCap)) daysToCap = 0;
                // Multiplying by 1.073741824 converts back to decimal GB for display, so the shown
                // cap matches what the user entered.
                var capGB = capGiB * 1.073741824;
                var remainGB = remainGiB * 1.073741824;
                line = string.Format(I18n.T("stats.forecast"), capGB, Math.Floor(daysToCap), remainGB);
            }
            Dispatcher.BeginInvoke(new Action(() => _stats?.SetQuotaForecast(line)));
        }

        /// <summary>
        /// Returns an empty string when no adapter is bound or the adapter can no longer be
        /// queried, so labels show no type rather than failing.
        /// </summary>
        private string GetConnType()
        {
            try
            {
                if (_nic == null) return string.Empty;
                return _nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "WLAN" : "LAN";
            }
            catch { return string.Empty; }
        }

        private void SampleOnce()
        {
            // If another caller holds the flag, this tick is dropped; the finally below always
            // releases it, including after the early returns.
            if (Interlocked.Exchange(ref _sampling, 1) == 1) return;   // previous cycle still busy
            var sw = Stopwatch.StartNew();
            try
            {
                var s = _nic?.GetIPStatistics();
                if (s == null) return;

                var now = DateTime.UtcNow;
                // A zero or negative interval, for example after a clock step back, is set to 0.1
                // s, which keeps the rate division finite.
                var dt = (now - _lastT).TotalSeconds;
                if (dt <= 0) dt = 0.1;
                // A gap over 5 seconds, such as after sleep or a stalled timer, only resets the
                // baseline. Otherwise the whole gap would show up as one huge rate spike and be
                // counted as one second.
                if (dt > 5)
                {
                    _lastT = now;
                    _lastRx = s.BytesReceived;
                    _lastTx = s.BytesSent;
                    return;
                }

                var rx = s.BytesReceived;
                var tx = s.BytesSent;
                var dRx = rx - _lastRx;
                var dTx = tx - _lastTx;
                _lastRx = rx;
                _lastTx = tx;
                _lastT = now;

                // A counter that went backwards, for example after an adapter reset, counts as
                // zero traffic instead of a negative amount.
                if (dRx < 0) dRx = 0;
                if (dTx < 0) dTx = 0;

                // Rates are in bits per second: 125,000 bytes over 1.0 s gives 1,000,000 bit/s.
                double rxBps = dRx * 8.0 / dt;
                double txBps = dTx * 8.0 / dt;

                Interlocked.Add(ref _accRx, dRx);
                Interlocked.Add(ref _accTx, dTx);
                // Written only after a real delta, so the watchdog sees samples that skipped or
                // failed as lag.
                _lastTickUtc = now;

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _overlay?.UpdateRates(rxBps, txBps, GetConnType());
                    _stats?.PushSample(DateTime.Now, rxBps, txBps);
                    _taskbarRates?.UpdateRates(rxBps, txBps);
                    _lastUiTickUtc = DateTime.UtcNow; // UI updates work → healthy state
                }));

                // About once a minute, the pending bytes are drained atomically and written as one
                // row for the bound adapter. The usage labels, cap alarms and forecast are then
                // updated from the new totals.
                if ((now - _lastPersistMinute).TotalSeconds >= 60 && !string.IsNullOrEmpty(_ifId))
                {
                    _lastPersistMinute = now;
                    long rxBytes = Interlocked.Exchange(ref _accRx, 0);
                    long txBytes = Interlocked.Exchange(ref _accTx, 0);
                    lock (_dbSync)
                    {
                        _db!.InsertSample(now, _ifId, rxBytes, txBytes);
                    }
                    RefreshUsageNow();

                    var ids = CurrentIds();
                    // Alarms are only evaluated here, once a minute after a write, not on the
                    // 4-second usage timer.
                    var (usedGiB, capGiB, capPct, capRemain) = GetCapState(now, ids);
                    MaybeFireCapAlarms(now, capPct, capRemain);
                    var cycleStart = ProgramState.Settings.GetCurrentCycleStartUtc(now);
                    var daysSinceCycle = Math.Max((now - cycleStart).TotalDays, 1.0 / 24.0);
                    var pace = usedGiB / daysSinceCycle;
                    UpdateForecast(now, capGiB, capRemain, pace);
                }
            }
            catch (Exception ex) { Log.Error(ex, "SampleOnce error"); }
            finally
            {
                Interlocked.Exchange(ref _sampling, 0);
                sw.Stop();
            }
        }

        /// <summary>
        /// NetworkChange events arrive on background threads; Invoke runs the rebind on the UI
        /// thread and blocks the event thread until it finishes.
        /// </summary>
        private void OnNetChanged(object? _, EventArgs __) => Dispatcher.Invoke(RebindAdapter);

        /// <summary>
        /// Swaps in a freshly built menu so labels, checks and the adapter list match the current
        /// state.
        /// </summary>
        public void RefreshTrayMenu()
        {
            _tray!.Text = I18n.T("title");
            var old = _tray.ContextMenuStrip;
            _tray.ContextMenuStrip = BuildMenu();
            // freed once the menu click that may have called this is done
            if (old != null) Dispatcher.BeginInvoke(new Action(old.Dispose));
        }

        private ContextMenuStrip BuildMenu()
        {
            var m = new ContextMenuStrip();

            // Overlay ein-/ausblenden. Das Label wird bei jedem Menüaufbau neu gelesen.
            var showHide = new ToolStripMenuItem((_overlay?.IsVisible == true) ? I18n.T("menu.overlayHide") : I18n.T("menu.overlayShow"));
            showHide.Click += (_, __) => Dispatcher.Invoke(() =>
            {
                if (_overlay?.IsVisible == true) _overlay.Hide(); else ShowOverlay();
                RefreshTrayMenu();
            });
            m.Items.Add(showHide);

            // CheckOnClick flips the check itself; CheckedChanged saves the new value and re-lays
            // out the overlay sections.
            var tRates = new ToolStripMenuItem(I18n.T("menu.overlay.toggleRates")) { CheckOnClick = true, Checked = ProgramState.Settings.ShowOverlayRates };
            tRates.CheckedChanged += (_, __) => Dispatcher.Invoke(() =>
            {
                ProgramState.Settings.ShowOverlayRates = tRates.Checked;
                ProgramState.Settings.Save();
                _overlay?.ApplySections();
                _overlay?.PlaceOverlay();
            });
            m.Items.Add(tRates);

            var tUsage = new ToolStripMenuItem(I18n.T("menu.overlay.toggleUsage")) { CheckOnClick = true, Checked = ProgramState.Settings.ShowOverlayUsage };
            tUsage.CheckedChanged += (_, __) => Dispatcher.Invoke(() =>
            {
                ProgramState.Settings.ShowOverlayUsage = tUsage.Checked;
                ProgramState.Settings.Save();
                _overlay?.ApplySections();
                _overlay?.PlaceOverlay();
            });
            m.Items.Add(tUsage);

            var tTaskbar = new ToolStripMenuItem(I18n.T("menu.overlay.toggleTaskbarRates")) { CheckOnClick = true, Checked = ProgramState.Settings.ShowTaskbarRates };
            tTaskbar.CheckedChanged += (_, __) => Dispatcher.Invoke(() =>
            {
                ProgramState.Settings.ShowTaskbarRates = tTaskbar.Checked;
                ProgramState.Settings.Save();
                ApplyTaskbarToggle();
            });
            m.Items.Add(tTaskbar);

            var tstats = new ToolStripMenuItem(I18n.T("menu.trafficStats"));
            tstats.Click += (_, __) => Dispatcher.Invoke(OpenTrafficStats);
            m.Items.Add(tstats);

            var trace = new ToolStripMenuItem(I18n.T("menu.liveTraffic"));
            trace.Click += (_, __) => Dispatcher.Invoke(ShowStats);
            m.Items.Add(trace);

            var settings = new ToolStripMenuItem(I18n.T("menu.settings"));
            settings.Click += (_, __) => Dispatcher.Invoke(() =>
            {
                // After a confirmed dialog, language, adapter binding, taskbar layer and unit
                // display are all reapplied, because any of those settings may have changed.
                var dlg = new SettingsDialog(ProgramState.Settings);
                if (dlg.ShowDialog() == true)
                {
                    ForceLanguageRefresh();
                    RebindAdapter();
                    ApplyTaskbarToggle();
                    _taskbarRates?.OnUnitChanged();
                }
            });
            m.Items.Add(settings);

            var reset = new ToolStripMenuItem(I18n.T("menu.reset"));
            // After confirmation, clears the database under the lock and zeroes the pending byte
            // counters, so unflushed traffic from before the reset is not written afterwards.
            reset.Click += (_, __) =>
            {
                var r = System.Windows.MessageBox.Show(I18n.T("menu.reset.confirm.text"), I18n.T("menu.reset.confirm.title"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
                if (r == System.Windows.MessageBoxResult.Yes)
                {
                    lock (_dbSync)
                        _db!.Reset();
                    _accRx = _accTx = 0;
                }
            };
            m.Items.Add(reset);

            m.Items.Add(new ToolStripSeparator());

            var sel = new ToolStripMenuItem(I18n.T("menu.chooseAdapter"));
            // Auto mode is active when no adapter id is stored; choosing it clears the id and
            // rebinds by speed and gateway.
            var auto = new ToolStripMenuItem(I18n.T("menu.auto")) { Checked = ProgramState.Settings.SelectedAdapterId == null };
            auto.Click += (_, __) =>
            {
                ProgramState.Settings.SelectedAdapterId = null;
                ProgramState.Settings.Save();
                RebindAdapter();
                RefreshTrayMenu();
            };
            sel.DropDownItems.Add(auto);
            sel.DropDownItems.Add(new ToolStripSeparator());

            var currentSel = ProgramState.Settings.SelectedAdapterId;
            // Grouping by id keeps one interface per id, so a duplicate id cannot make
            // ToDictionary throw.
            var ifaces = NetworkInterface.GetAllNetworkInterfaces()
                                        .GroupBy(n => n.Id)
                                        .ToDictionary(g => g.Key, g => g.First());
            foreach (var a in ProgramState.Settings.KnownAdapters.OrderBy(k => k.Name).ToList())
            {
                // An adapter counts as live only if it is present now and up; otherwise its entry
                // gets an inactive suffix but can still be selected.
                bool live = ifaces.TryGetValue(a.Id, out var lnic)
                              && lnic.OperationalStatus == OperationalStatus.Up;
                var item = new ToolStripMenuItem($"{a.Type} – {a.Name}" + (live ? string.Empty : " [inaktiv]"))
                {
                    Checked = currentSel != null && currentSel == a.Id
                };
                // Each item captures its own adapter from the loop, stores it as the fixed
                // selection and rebinds; the rebuilt menu then moves the check mark.
                item.Click += (_, __) =>
                {
                    ProgramState.Settings.SelectedAdapterId = a.Id;
                    ProgramState.Settings.Save();
                    RebindAdapter();
                    RefreshTrayMenu();
                };
                sel.DropDownItems.Add(item);
            }

            var ping = new ToolStripMenuItem(I18n.T("menu.ping"));
            ping.Click += (_, __) => Dispatcher.Invoke(ShowPing);
            m.Items.Add(ping);
            m.Items.Add(sel);

            var about = new ToolStripMenuItem(I18n.T("about.menu"));
            about.Click += (_, __) => Dispatcher.Invoke(ShowAbout);
            m.Items.Add(about);

            m.Items.Add(new ToolStripSeparator());

            var exit = new ToolStripMenuItem(I18n.T("menu.exit"));
            exit.Click += (_, __) => Shutdown();
            m.Items.Add(exit);

            return m;
        }

        /// <summary>
        /// Unlike OpenStatistics, this does not refresh the forecast; EnsureStatsWindow only does
        /// that when it creates a new window.
        /// </summary>
        private void ShowStats()
        {
            EnsureStatsWindow();
            var w = _stats;
            if (w == null) return;
            w.Show();
            w.Activate();
        }

        // --- App Data Location (registry marker, otherwise ProgramData) ---
        private string _appDataRoot = "";
        private string _dataDir = "";
        private string _logDir = "";
        private string _dbPath = "";
        private string _connString = "";

        // Priority:
        // 1 DataDir from the HKLM registry marker
        // 2 ProgramData fallback
        // DB in <root>\data\highspeed.db (exe folder may be read-only)
        private void InitializeAppDataPaths()
        {
            // The registry data directory wins when present; otherwise a folder under the common
            // application data path is used. Data and logs are separate subfolders, created here
            // if missing.
            _appDataRoot = TryGetMsiDataDir()
                           ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "HighspeedMonitor");
            _dataDir = Path.Combine(_appDataRoot, "data");
            _logDir = Path.Combine(_appDataRoot, "logs");
            Directory.CreateDirectory(_dataDir);
            Directory.CreateDirectory(_logDir);
            _dbPath = Path.Combine(_dataDir, "highspeed.db");
            // Cache=Shared lets connections in this process share one SQLite cache.
            // RestoreDatabase and EnsureDatabaseHealthy clear the pool when they need the file
            // released.
            _connString = $"Data Source={_dbPath};Cache=Shared";

            // Eine alte highspeed.db neben der EXE wird einmalig übernommen.
            TryMigrateLegacyDb(_dbPath);
        }

        /// <summary>
        /// Checks two registry key paths under the local machine hive in order and returns the
        /// first non-blank DataDir value. Read errors on one key only move on to the next.
        /// </summary>
        private static string? TryGetMsiDataDir()
        {
            foreach (var keyPath in new[]
            {
                @"SOFTWARE\HighspeedMonitor",
                @"SOFTWARE\NetMon\HighspeedMonitor"
            })
            {
                try
                {
                    using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath);
                    var dir = key?.GetValue("DataDir") as string;
                    if (!string.IsNullOrWhiteSpace(dir)) return dir;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Moves a database found next to the executable into the data folder, but only when the
        /// data folder has none yet, so an existing database is never overwritten. Failures are
        /// ignored.
        /// </summary>
        private static void TryMigrateLegacyDb(string targetDbPath)
        {
            try
            {
                var legacy = Path.Combine(AppContext.BaseDirectory, "highspeed.db");
                if (File.Exists(legacy) && !File.Exists(targetDbPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(targetDbPath)!);
                    File.Move(legacy, targetDbPath);
                }
            }
            catch { }
        }

        /// <summary>
        /// Opening a connection and switching to WAL journaling is the health check. A
        /// SqliteException moves the file aside under a timestamped name and retries once on a
        /// fresh file. If the retry also fails, the exception leaves OnStartup.
        /// </summary>
        private void EnsureDatabaseHealthy()
        {
            try
            {
                using var conn = new SqliteConnection(_connString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "PRAGMA journal_mode=WAL;";
                cmd.ExecuteNonQuery();
            }
            catch (SqliteException)
            {
                try
                {
                    SqliteConnection.ClearAllPools();   // the pooled connection still holds the broken file
                    var broken = _dbPath + ".broken_" + DateTime.Now.ToString("yyyyMMddHHmm") + ".db";
                    if (File.Exists(_dbPath)) File.Move(_dbPath, broken, overwrite: true);
                }
                catch { }

                using var conn = new SqliteConnection(_connString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "PRAGMA journal_mode=WAL;";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// IsLoaded is false for a window that has been closed, so a closed ping window is replaced
        /// by a new one. It is owned by the statistics window while that is visible, otherwise
        /// unowned.
        /// </summary>
        private void ShowPing()
        {
            if (_ping == null || !_ping.IsLoaded)
                _ping = new PingWindow();
            _ping.Owner = (_stats != null && _stats.IsVisible) ? _stats : null;
            _ping.Show();
            _ping.Activate();
        }

        /// <summary>
        /// Same reuse rule as ShowPing: a closed about window is recreated, and its owner follows
        /// the statistics window's visibility.
        /// </summary>
        private void ShowAbout()
        {
            if (_about == null || !_about.IsLoaded)
                _about = new AboutWindow();
            _about.Owner = (_stats != null && _stats.IsVisible) ? _stats : null;
            _about.Show();
            _about.Activate();
        }
    }
}
