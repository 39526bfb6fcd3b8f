using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace HighspeedMonitor;

public partial class OverlayWindow : Window
{
    public OverlayWindow()
    {
        InitializeComponent();

        // Set placement after window size is known (avoid SizeToContent during construction, which can change top-left).
        Loaded += (_, __) =>
        {
            ApplySections();
            UpdateTrafficTitle();
            PlaceOverlay();
        };

        // Any route that hides the overlay (shortcut, context menu, system close) must
        // keep the tray menu in sync.
        IsVisibleChanged += (_, __) =>
        {
            ((App)Application.Current).RefreshTrayMenu();
        };

        // ---- Press-and-hold detection (safe for the buttons) ------------------
        // A left press is observed through Preview (tunneling) events, so the
        // chart/link/gear buttons still receive their normal click. Only if the
        // mouse is still held 0.5 s later AND has not travelled more than a few
        // pixels do we treat it as a hold: that switches into "drag" mode and
        // hands control to WPF's native drag loop via DragMove().
        _pressTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.5) };
        _pressTimer.Tick += (_, __) =>
        {
            _pressTimer.Stop();
            if (Mouse.LeftButton != MouseButtonState.Pressed) return;
            _dragArmed = true;
            ShowDragFeedback(true);
            try { DragMove(); } catch { /* ignore exceptions during the move */ }
            // DragMove's modal loop swallows the button-up: end the drag here.
            OnPreviewMouseLeftButtonUp(this, new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left));
        };

        AddHandler(UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler(OnPreviewMouseLeftButtonDown), handledEventsToo: true);
        AddHandler(UIElement.PreviewMouseLeftButtonUpEvent,
            new MouseButtonEventHandler(OnPreviewMouseLeftButtonUp), handledEventsToo: true);
        AddHandler(Mouse.PreviewMouseMoveEvent,
            new MouseEventHandler(OnPreviewMouseMove), handledEventsToo: true);
    }

    private void ApplyToolTips()
        {
            try
            {
                if (BtnChart != null) BtnChart.ToolTip = I18n.T("tooltip.trafficStats");
                if (BtnLive != null) BtnLive.ToolTip = I18n.T("tooltip.liveTraffic");
                if (BtnGear != null) BtnGear.ToolTip = I18n.T("tooltip.settings");
                if (BtnClose != null) BtnClose.ToolTip = I18n.T("tooltip.close");
                if (LimitAlarm != null) LimitAlarm.Text = I18n.T("overlay.limitAlarm");
            }
            catch { }
        }
        public void ApplySections()
    {
        try
        {
            Rates.Visibility = ProgramState.Settings.ShowOverlayRates ? Visibility.Visible : Visibility.Collapsed;

            // The traffic totals section is turned on/off as one unit via ShowOverlayUsage.
            TrafficTitle.Visibility = ProgramState.Settings.ShowOverlayUsage ? Visibility.Visible : Visibility.Collapsed;
            Usage.Visibility        = ProgramState.Settings.ShowOverlayUsage ? Visibility.Visible : Visibility.Collapsed;
        }
        catch { }

        UpdateLayout();      // so ActualHeight reflects the toggles
        PlaceOverlay();      // keep the window on-screen even when long text collapses
        // refreshes the hover texts (language switch)
            ApplyToolTips();
    }

    private readonly RateFormatter _fmtDown = new();
    private readonly RateFormatter _fmtUp = new();

    public void UpdateRates(double rxBps, double txBps, string _)
    {
        try
        {
            var unit = ProgramState.Settings.OverlayUnit;
            Rates.Text = "▼ " + _fmtDown.Format(rxBps, unit, 0) + "   ▲ " + _fmtUp.Format(txBps, unit, 0);
        }
        catch { }
    }

    public void SetConnType(string conn)
    {
        try { Conn.Text = conn; } catch { }
    }

    public void UpdateUsage(double dayGiB, double last7GiB, double last30GiB, double _yGiB)
    {
        bool gb = ProgramState.Settings.TrafficDisplayUnit == TrafficUnit.GB;
        double factor = gb ? 1073741824.0 / 1000000000.0 : 1.0;
        string unit = gb ? "GB" : "GiB";
        try
        {
            // Title with the configured unit; data line without the unit labels.
            TrafficTitle.Text = string.Format(I18n.T("overlay.traffic.title"), unit);
            Usage.Text = $"{I18n.T("usage.today")} {dayGiB * factor:0.00} | {I18n.T("usage.last7")} {last7GiB * factor:0.00} | {I18n.T("usage.last30")} {last30GiB * factor:0.00}";
        }
        catch { }
    }

    // 5-arg overload: also updates the connection type before the totals.
    public void UpdateUsage(double dayGiB, double last7GiB, double last30GiB, double yGiB, string conn)
    {
        SetConnType(conn);
        UpdateUsage(dayGiB, last7GiB, last30GiB, yGiB);
    }

    // Shows or hides the red limit alarm text.
    public void SetLimitAlarm(bool on)
    {
        try { LimitAlarm.Visibility = on ? Visibility.Visible : Visibility.Collapsed; }
        catch { }
    }

    // Re-localises the “<Unit> usage” title (language change).
    public void UpdateTrafficTitle()
    {
        try
        {
            string unit = ProgramState.Settings.TrafficDisplayUnit == TrafficUnit.GB ? "GB" : "GiB";
            TrafficTitle.Text = string.Format(I18n.T("overlay.traffic.title"), unit);
        }
        catch { }
    }

    // Place the window in the configured corner of the work area.
    // Window.Left / Window.Top are device-independent pixels (DIPs), the same
    // coordinate system as SystemParameters.WorkArea, so no DPI scaling is applied.
    //
    // If the user has dragged the overlay to a custom location, that takes precedence over
    // the corner preset. The position is persisted in settings (OverlayUseCustomPos /
    // OverlayCustomLeft / OverlayCustomTop).
    public void PlaceOverlay()
    {
        // Use explicit Left/Top only (corner preset or remembered position).
        WindowStartupLocation = WindowStartupLocation.Manual;

        if (ProgramState.Settings.OverlayUseCustomPos
            && !double.IsNaN(ProgramState.Settings.OverlayCustomLeft)
            && !double.IsNaN(ProgramState.Settings.OverlayCustomTop))
        {
            // Restore the remembered position (already in DIPs), clamped to the screen
            // in case the layout changed (section toggles alter our size / monitor setup).
            Left = ProgramState.Settings.OverlayCustomLeft;
            Top = ProgramState.Settings.OverlayCustomTop;
            ClampToWorkArea();
            return;
        }

        UpdateLayout();

        // Pin the overlay against a corner of the primary monitor's work area.
        var workArea = SystemParameters.WorkArea;

        // Calculate positions based on selected position
        double targetLeft, targetTop;
        var offset = 12.0;

        // Fall back to default sizes before the first render.
        var actualHeight = ActualHeight > 0 ? ActualHeight : 100;
        var effectiveWidth = Width > 0 ? Width : (ActualWidth > 0 ? ActualWidth : 330);
        
        switch (ProgramState.Settings.OverlayPosition)
        {
            case OverlayCorner.TopLeft:
                targetLeft = workArea.Left + offset;
                targetTop = workArea.Top + offset;
                break;
            case OverlayCorner.TopRight:
                targetLeft = workArea.Right - effectiveWidth - offset;
                targetTop = workArea.Top + offset;
                break;
            case OverlayCorner.BottomLeft:
                targetLeft = workArea.Left + offset;
                targetTop = workArea.Bottom - actualHeight - offset;
                break;
            case OverlayCorner.BottomRight:
            default:
                targetLeft = workArea.Right - effectiveWidth - offset;
                targetTop = workArea.Bottom - actualHeight - offset;
                break;
        }
        
        Left = targetLeft;
        Top = targetTop;

        ClampToWorkArea();
    }

    // Keeps the overlay fully inside the virtual screen (the union of all monitors),
    // so it never disappears off-screen after a layout change or a restored position.
    private void ClampToWorkArea()
    {
        var virtual_ = new Rect(
            SystemParameters.VirtualScreenLeft,
            SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth,
            SystemParameters.VirtualScreenHeight);

        UpdateLayout();

        // Use the measured size (WPF's ActualWidth/ActualHeight) when available, otherwise
        // the configured Width/Height (which may be double.NaN → we fall back to a default).
        double ww = ActualWidth > 0 ? ActualWidth : (Width > 0 ? Width : 330);
        double wh = ActualHeight > 0 ? ActualHeight : (Height > 0 ? Height : 80);

        Left = Math.Max(virtual_.Left, Math.Min(Left, virtual_.Right - ww));
        Top = Math.Max(virtual_.Top, Math.Min(Top, virtual_.Bottom - wh));
    }

    private void OnRightClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Right) OpenSettings();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Closing the overlay ends the app (so no background instance lingers and
            // a relaunch never opens more than one window).
            try { Application.Current?.Shutdown(); } catch { }
        }

        // --- Push buttons (show/hide). The press-drag detection uses Preview events
        // (see constructor) and never interferes with clicks. -----------------

        private void OnChartClick(object sender, RoutedEventArgs e)
        {
            try { ((App)Application.Current).OpenTrafficStats(); }
            catch (Exception) { }
        }

        private void OnLiveClick(object sender, RoutedEventArgs e)
        {
            try { ((App)Application.Current).OpenStatistics(); }
            catch (Exception) { }
        }

        private void OnGear(object sender, MouseButtonEventArgs e)
        {
            OpenSettings();
        }

        private void OnClose(object sender, MouseButtonEventArgs e)
        {
            // Hide to tray instead of closing
            try
            {
                Hide();
                ((App)Application.Current).RefreshTrayMenu();
            }
            catch { }
        }

        private void OpenSettings()
        {
            var dlg = new SettingsDialog(ProgramState.Settings);
            if (dlg.ShowDialog() == true)
            {
                ApplySections();
                UpdateTrafficTitle();
                PlaceOverlay();
                // The tray menu may depend on the changed settings.
                try { ((App)Application.Current).RefreshTrayMenu(); } catch { }
            }
        }

        // ---- Press-and-hold drag detection (Preview events = safe for buttons) ----

        private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // If the click lands on a button, let it through untouched -
            // no drag arming, no feedback.
            if (IsOnInteractiveElement(e.OriginalSource as DependencyObject)) return;
            _dragArmed = false;
            _pressPos = e.GetPosition(this);
            _pressTimer.Stop();
            _pressTimer.Start();
        }

        private void OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            // If the mouse moves beyond the threshold before the 0.5 s elapse, it is
            // no hold: just cancel the timer; a click still fires normally.
            if (!_pressTimer.IsEnabled) return;
            var p = e.GetPosition(this);
            if (Math.Abs(p.X - _pressPos.X) > DragThreshold || Math.Abs(p.Y - _pressPos.Y) > DragThreshold)
                _pressTimer.Stop();
        }

        private void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _pressTimer.Stop();
            if (_dragArmed)
            {
                // The hold ended the drag: remember the new position, clear the
                // drag feedback and STOP the event so the releasing click is not
                // routed to whatever button is under the cursor (which would look
                // like a click and show that window).
                _dragArmed = false;
                ShowDragFeedback(false);
                ClampToWorkArea();

                // Remember where the user left the overlay (survives settings changes)
                ProgramState.Settings.OverlayUseCustomPos = true;
                ProgramState.Settings.OverlayCustomLeft = Left;
                ProgramState.Settings.OverlayCustomTop = Top;
                ProgramState.Settings.Save();

                e.Handled = true; // stop the Up event => no click on the button
            }
            // normal click: the Up event reaches the button; the timer was cancelled above.
        }

        // Drag feedback: blue glowing frame + cursor switch, lit while the button is held.
        // Goes through the window cursor and an adorner on the content root - nothing that
        // could block WPF's native drag loop.
        private DragGlowAdorner? _dragAdorner;
        private void ShowDragFeedback(bool on)
        {
            try
            {
                Cursor = on ? Cursors.SizeAll : null;
                if (Content is not UIElement content) return;
                var layer = AdornerLayer.GetAdornerLayer(content);
                if (layer == null) return;

                if (on)
                {
                    if (_dragAdorner == null)
                    {
                        _dragAdorner = new DragGlowAdorner(content);
                        layer.Add(_dragAdorner);
                    }
                    _dragAdorner.IsActive = true;
                }
                else if (_dragAdorner != null)
                {
                    _dragAdorner.IsActive = false; // animation stops on removal
                    layer.Remove(_dragAdorner);
                    _dragAdorner = null;
                }
            }
            catch { }
        }

        // Buttons keep their normal click behaviour (they are deliberately excluded from
        // the hold/drag detection). Everything else arms the hold-to-drag.
        private static bool IsOnInteractiveElement(DependencyObject? d)
        {
            for (; d != null; d = VisualTreeHelper.GetParent(d))
            {
                if (d is System.Windows.Controls.Primitives.ButtonBase) return true;   // Buttons (BtnLive/BtnChart), RepeatButton, ScrollBar buttons
                if (d is Hyperlink) return true;
                if (d is TextBox) return true;
                if (d is Slider) return true;
                if (d is System.Windows.Controls.Primitives.RepeatButton) return true;
            }
            return false;
        }

        private readonly DispatcherTimer _pressTimer;
        private bool _dragArmed;
        private Point _pressPos;
        private const double DragThreshold = 12; // DIPs
}

/// <summary>Drag feedback: soft pulsing blue glow in the window edges via adorner
/// rendering - never interferes with hit testing.</summary>
internal sealed class DragGlowAdorner : Adorner
{
    private readonly DispatcherTimer _anim;
    private double _phase;

    public bool IsActive { get; set; }

    public DragGlowAdorner(UIElement adornedElement) : base(adornedElement)
    {
        IsHitTestVisible = false;
        _anim = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _anim.Tick += (_, __) => { _phase += 0.10; InvalidateVisual(); };
        _anim.Start();
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (!IsActive) return;
        var rect = new Rect(new Point(0, 0), AdornedElement.RenderSize);
        double pulse = 0.55 + 0.25 * Math.Sin(_phase);

        // Visible blue frame (the whole edge lights up, no clipping by the border).
        var frame = new Pen(new SolidColorBrush(Color.FromArgb((byte)(pulse * 255), 0x00, 0x7A, 0xCC)), 3);
        frame.Freeze();
        dc.DrawRectangle(null, frame, rect);

        // Soft radial glow inside, as a halo around the edges.
        var brush = new RadialGradientBrush(
            Color.FromArgb(0, 0x00, 0x7A, 0xCC),
            Color.FromArgb(90, 0x00, 0x7A, 0xCC))
        {
            Center = new Point(0.5, 0.5), GradientOrigin = new Point(0.5, 0.5),
            RadiusX = 0.65, RadiusY = 0.65,
            Opacity = 0.35
        };
        brush.Freeze();
        dc.PushClip(new RectangleGeometry(rect));
        dc.DrawRectangle(brush, null, new Rect(-rect.Width * 0.10, -rect.Height * 0.10, rect.Width * 1.2, rect.Height * 1.2));
        dc.Pop();
    }

    protected override void OnVisualParentChanged(DependencyObject? oldParent)
    {
        base.OnVisualParentChanged(oldParent);
        if (VisualParent == null) _anim.Stop();
    }
}
