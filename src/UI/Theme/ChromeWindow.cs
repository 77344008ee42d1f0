/*
 * Supplies a themed borderless window base and a set of attached properties that styles can set on
 * controls. ChromeWindow takes its style from the Theme.Window resource. Once its template is
 * applied, it finds named parts to wire up dragging, minimize, close and a rounded clip. When
 * AutoScaleOnLargeMonitors is set, it enlarges the PART_Scale content by 1.2 on wide monitors
 * running at about 100% DPI. It reruns that check on load, on a DPI change, and whenever the
 * window moves onto a different monitor.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace QuickMute.UI.Theme;

/// <summary>
/// Attached properties with no behavior of their own; any element can carry them for a style or
/// template to bind to.
/// </summary>
public static class Chrome
{
    /// <summary>
    /// Defaults to a 7-unit radius on every corner, so elements that never set it still get rounded
    /// corners.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.RegisterAttached(
            nameof(CornerRadius),
            typeof(CornerRadius),
            typeof(Chrome),
            new FrameworkPropertyMetadata(new CornerRadius(7)));

    public static readonly DependencyProperty HoverBackgroundProperty =
        DependencyProperty.RegisterAttached(
            "HoverBackground",
            typeof(Brush),
            typeof(Chrome),
            new FrameworkPropertyMetadata(null));

    public static readonly DependencyProperty IconProperty =
        DependencyProperty.RegisterAttached(
            "Icon",
            typeof(Geometry),
            typeof(Chrome),
            new FrameworkPropertyMetadata(null));

    public static readonly DependencyProperty ActiveIconProperty =
        DependencyProperty.RegisterAttached(
            "ActiveIcon",
            typeof(Geometry),
            typeof(Chrome),
            new FrameworkPropertyMetadata(null));

    /// <summary>
    /// Badge defaults to an empty string rather than null.
    /// </summary>
    public static readonly DependencyProperty BadgeProperty =
        DependencyProperty.RegisterAttached(
            "Badge",
            typeof(string),
            typeof(Chrome),
            new FrameworkPropertyMetadata(string.Empty));

    public static CornerRadius GetCornerRadius(DependencyObject o) => (CornerRadius)o.GetValue(CornerRadiusProperty);
    public static void SetCornerRadius(DependencyObject o, CornerRadius value) => o.SetValue(CornerRadiusProperty, value);

    public static Brush GetHoverBackground(DependencyObject o) => (Brush)o.GetValue(HoverBackgroundProperty);
    public static void SetHoverBackground(DependencyObject o, Brush value) => o.SetValue(HoverBackgroundProperty, value);

    public static Geometry GetIcon(DependencyObject o) => (Geometry)o.GetValue(IconProperty);
    public static void SetIcon(DependencyObject o, Geometry value) => o.SetValue(IconProperty, value);

    public static Geometry GetActiveIcon(DependencyObject o) => (Geometry)o.GetValue(ActiveIconProperty);
    public static void SetActiveIcon(DependencyObject o, Geometry value) => o.SetValue(ActiveIconProperty, value);

    public static string GetBadge(DependencyObject o) => (string)o.GetValue(BadgeProperty);
    public static void SetBadge(DependencyObject o, string value) => o.SetValue(BadgeProperty, value);
}

public class ChromeWindow : Window
{
    public static readonly DependencyProperty ShowMinimizeProperty =
        DependencyProperty.Register(
            nameof(ShowMinimize),
            typeof(bool),
            typeof(ChromeWindow),
            new FrameworkPropertyMetadata(false));

    private FrameworkElement? _scaleRoot;
    private FrameworkElement? _clipRoot;
    /// <summary>
    /// Holds the monitor handle used by the last scaling pass, so moves within one monitor can be
    /// skipped.
    /// </summary>
    private IntPtr _lastMonitor = IntPtr.Zero;

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);

    public bool ShowMinimize
    {
        get => (bool)GetValue(ShowMinimizeProperty);
        set => SetValue(ShowMinimizeProperty, value);
    }

    /// <summary>
    /// A plain CLR property rather than a dependency property, so it is read only when
    /// ApplyMonitorScaling runs; set it before the window loads for the first pass to use it.
    /// </summary>
    public bool AutoScaleOnLargeMonitors { get; set; } = false;

    /// <summary>
    /// When a handler is attached, the minimize button raises this event instead of minimizing the
    /// window itself.
    /// </summary>
    public event EventHandler? MinimizeRequested;

    public ChromeWindow()
    {
        // A dynamic resource reference, so the window picks up a replacement Theme.Window style at
        // run time.
        SetResourceReference(StyleProperty, "Theme.Window");
        Loaded += (_, _) => ApplyMonitorScaling();
        DpiChanged += (_, _) => ApplyMonitorScaling();
        LocationChanged += (_, _) =>
        {
            // LocationChanged fires continuously while dragging; comparing monitor handles limits
            // rescaling to the moment the window reaches another monitor.
            if (CurrentMonitor() != _lastMonitor)
                ApplyMonitorScaling();
        };
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Each part is looked up by name and may be absent; an absent part just leaves its feature
        // unwired.
        _scaleRoot = GetTemplateChild("PART_Scale") as FrameworkElement;
        _clipRoot = GetTemplateChild("PART_Clip") as FrameworkElement;

        if (_clipRoot is not null)
        {
            _clipRoot.SizeChanged += (_, e) =>
            {
                // Rebuilds the mask on every resize so the 10-unit rounded rectangle matches the
                // new size; content under the black fill stays visible and the corners outside it
                // are clipped.
                _clipRoot.OpacityMask = new DrawingBrush(new GeometryDrawing(
                    Brushes.Black, null,
                    new RectangleGeometry(
                        new Rect(e.NewSize), 10, 10)))
                {
                    Stretch = Stretch.Fill
                };
            };
        }

        if (GetTemplateChild("PART_TitleBar") is UIElement titleBar)
        {
            titleBar.MouseLeftButtonDown += (_, e) =>
            {
                // Only a pressed left button may start a drag; DragMove throws
                // InvalidOperationException otherwise, which the catch below also absorbs.
                if (e.ButtonState != MouseButtonState.Pressed)
                    return;
                // Clicks whose original source is itself a Button are left to that button so they
                // do not start a drag.
                if (e.OriginalSource is Button)
                    return;

                try
                {
                    DragMove();
                }
                catch (InvalidOperationException)
                {
                }
            };
        }

        if (GetTemplateChild("PART_Minimize") is Button minimize)
        {
            minimize.Click += (_, _) =>
            {
                if (MinimizeRequested is not null)
                    MinimizeRequested(this, EventArgs.Empty);
                else
                    WindowState = WindowState.Minimized;
            };
        }

        if (GetTemplateChild("PART_Close") is Button close)
        {
            close.Click += (_, _) => Close();
        }
    }

    /// <summary>
    /// Runs only when opted in and the template has a PART_Scale element. Example: a
    /// 2560-pixel-wide monitor at 100% DPI (DpiScaleX 1.0) gets scale 1.2, while the same monitor
    /// at 150% (1.5) stays at 1.0.
    /// </summary>
    public void ApplyMonitorScaling()
    {
        if (!AutoScaleOnLargeMonitors || _scaleRoot is null)
            return;

        _lastMonitor = CurrentMonitor();
        var dpi = VisualTreeHelper.GetDpi(this);
        double scale = 1.0;
        if (dpi.DpiScaleX <= 1.05 && MonitorWidth(_lastMonitor) >= 2400)
            scale = 1.2;

        // Near 1.0 the shared Identity transform is used, which also removes an earlier 1.2 scale
        // when the window returns to a smaller monitor.
        _scaleRoot.LayoutTransform = Math.Abs(scale - 1.0) < 0.01
            ? Transform.Identity
            : new ScaleTransform(scale, scale);
    }

    private IntPtr CurrentMonitor()
    {
        IntPtr handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Before the native window exists the handle is zero, and zero is returned, which
        // MonitorWidth treats as the primary screen.
        if (handle != IntPtr.Zero)
            return MonitorFromWindow(handle, 2);
        return IntPtr.Zero;
    }

    private static int MonitorWidth(IntPtr monitor)
    {
        // Falls back to the primary screen width, which is in device-independent units, whereas
        // rcMonitor gives physical pixels.
        if (monitor == IntPtr.Zero)
            return (int)SystemParameters.PrimaryScreenWidth;

        // GetMonitorInfo requires cbSize to hold the structure size before the call.
        MONITORINFO info = new() { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (!GetMonitorInfo(monitor, ref info))
            return (int)SystemParameters.PrimaryScreenWidth;

        return info.rcMonitor.Right - info.rcMonitor.Left;
    }

    /// <summary>
    /// Field order and types mirror the Win32 MONITORINFO layout that GetMonitorInfo fills in.
    /// </summary>
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
