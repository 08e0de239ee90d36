/*
 * Base for borderless, transparent, topmost overlay windows that stay out of the taskbar and
 * normally refuse activation. Once the native handle exists, the window gets no-activate and
 * tool-window extended styles, or has them removed for the debug surface, plus a message hook that
 * turns mouse clicks into no-activate answers. Subclasses can enter keyboard focus mode, which
 * clears the no-activate bit and forces the window to the foreground. The window in front at that
 * moment is remembered so it can be restored later. The class also provides screen-clamped
 * placement helpers and shared card styles, and routes Escape to an overridable OnEscape.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace MelsaTra;

internal abstract class NoActivateWindow : Window
{
    private const int WsExTopmost = 0x00000008;
    private const int MaNoActivate = 3;

    private bool keyboardFocusMode;
    /// <summary>
    /// Captured only on the first BeginKeyboardFocusMode of a session, so repeated calls do not
    /// overwrite it with this window's own handle.
    /// </summary>
    private nint foregroundBeforeFocusMode;
    /// <summary>
    /// Read only when the handle is created, so EnableComputerUseDebugSurface must run before the
    /// window is first shown to have any effect.
    /// </summary>
    private bool computerUseDebugSurface;

    protected bool KeyboardFocusModeActive => keyboardFocusMode;

    protected virtual bool UsesAcrylicBackdrop => true;

    protected NoActivateWindow()
    {
        ShowActivated = false;
        ShowInTaskbar = false;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        // Style changes wait for SourceInitialized because the handle is zero before it. The debug
        // branch needs both the field and a fresh environment check.
        SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            var ex = NativeMethods.GetWindowLong(hwnd, NativeMethods.GwlExStyle);
            var overlayStyle = computerUseDebugSurface && IsComputerUseDebugSurfaceEnabled()
                ? ex & ~NativeMethods.WsExNoActivate & ~NativeMethods.WsExToolWindow
                : ex | NativeMethods.WsExNoActivate | NativeMethods.WsExToolWindow;
            // The topmost bit is added in both branches.
            NativeMethods.SetWindowLong(hwnd, NativeMethods.GwlExStyle, overlayStyle | WsExTopmost);
            HwndSource.FromHwnd(hwnd)?.AddHook(HandleMouseActivate);
            if (UsesAcrylicBackdrop) NativeMethods.TryEnableAcrylicBackdrop(hwnd);
        };
        // PreviewKeyDown tunnels, so Escape reaches this handler before child controls, and
        // Handled stops further routing.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            OnEscape();
        };
    }

    /// <summary>
    /// Refuses activation only while the window still carries the no-activate bit; in keyboard
    /// focus mode that bit is cleared, so clicks activate normally.
    /// </summary>
    private static IntPtr HandleMouseActivate(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message != NativeMethods.WmMouseActivate) return IntPtr.Zero;
        var ex = NativeMethods.GetWindowLong(hwnd, NativeMethods.GwlExStyle);
        if ((ex & NativeMethods.WsExNoActivate) == 0) return IntPtr.Zero;
        handled = true;
        return new IntPtr(MaNoActivate);
    }

    protected void EnableComputerUseDebugSurface(string title)
    {
        if (!IsComputerUseDebugSurfaceEnabled()) return;
        computerUseDebugSurface = true;
        Title = title;
        ShowActivated = true;
        ShowInTaskbar = true;
    }

    /// <summary>
    /// All three variables must match: the first ignores case, the profile needs an exact match,
    /// and the last accepts 1, true, yes or on in any case.
    /// </summary>
    private static bool IsComputerUseDebugSurfaceEnabled()
    {
        if (!string.Equals(
            Environment.GetEnvironmentVariable("NODE_ENV"),
            "development",
            StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.Equals(
            Environment.GetEnvironmentVariable("WELRAVIK_DESKTOP_NATIVE_ACCEPTANCE_PROFILE"),
            "local-safe-operational",
            StringComparison.Ordinal)) return false;
        var raw = Environment.GetEnvironmentVariable("WELRAVIK_DEBUG_EXPOSE_DRAFT_REVIEW");
        return raw is not null && (
            raw.Equals("1", StringComparison.OrdinalIgnoreCase) ||
            raw.Equals("true", StringComparison.OrdinalIgnoreCase) ||
            raw.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
            raw.Equals("on", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Does nothing before a handle exists. The no-activate bit is cleared first so
    /// ForceForegroundWindow and Activate can bring the window forward.
    /// </summary>
    protected void BeginKeyboardFocusMode()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;
        if (!keyboardFocusMode) foregroundBeforeFocusMode = NativeMethods.GetForegroundWindow();
        var ex = NativeMethods.GetWindowLong(hwnd, NativeMethods.GwlExStyle);
        NativeMethods.SetWindowLong(hwnd, NativeMethods.GwlExStyle, ex & ~NativeMethods.WsExNoActivate);
        keyboardFocusMode = true;
        ShowActivated = true;
        NativeMethods.ForceForegroundWindow(hwnd);
        Activate();
    }

    /// <summary>
    /// Puts the no-activate bit back without changing the foreground. The flags are reset even if
    /// the handle is already gone.
    /// </summary>
    protected void EndKeyboardFocusMode()
    {
        if (!keyboardFocusMode) return;
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd != IntPtr.Zero)
        {
            var ex = NativeMethods.GetWindowLong(hwnd, NativeMethods.GwlExStyle);
            NativeMethods.SetWindowLong(hwnd, NativeMethods.GwlExStyle, ex | NativeMethods.WsExNoActivate);
        }
        keyboardFocusMode = false;
        ShowActivated = false;
    }

    /// <summary>
    /// Ends focus mode and brings back the window that was in front when it began, so typing in
    /// the overlay does not leave this helper as the foreground app.
    /// </summary>
    protected void EndKeyboardFocusModeAndRestoreForeground()
    {
        // The early return keeps the remembered window from being restored when focus mode was
        // never active.
        if (!keyboardFocusMode) return;
        EndKeyboardFocusMode();
        if (foregroundBeforeFocusMode != IntPtr.Zero) NativeMethods.ForceForegroundWindow(foregroundBeforeFocusMode);
    }

    /// <summary>
    /// Example on a 1920x1080 virtual screen at origin with a 240x56 window and point (1900, 30):
    /// left 1912 overflows and flips to 1648; top -38 is above the margin and flips to 42; clamping
    /// keeps (1648, 42).
    /// </summary>
    protected void MoveNear(NativePoint point)
    {
        // UpdateLayout refreshes the measured size; DesiredSize is used while ActualWidth is still
        // 0, and 240x56 is the last fallback.
        UpdateLayout();
        var width = ActualWidth > 0 ? ActualWidth : DesiredSize.Width;
        var height = ActualHeight > 0 ? ActualHeight : DesiredSize.Height;
        if (width <= 0 || double.IsNaN(width)) width = Width > 0 ? Width : 240;
        if (height <= 0 || double.IsNaN(height)) height = Height > 0 ? Height : 56;
        var minLeft = SystemParameters.VirtualScreenLeft + 8;
        var minTop = SystemParameters.VirtualScreenTop + 8;
        var maxLeft = SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - width - 8;
        var maxTop = SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - height - 8;
        var preferredLeft = point.X + 12;
        if (preferredLeft + width > SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 8)
            preferredLeft = point.X - 12 - width;
        var preferredTop = point.Y - 12 - height;
        if (preferredTop < minTop) preferredTop = point.Y + 12;
        Left = Math.Min(maxLeft, Math.Max(minLeft, preferredLeft));
        Top = Math.Min(maxTop, Math.Max(minTop, preferredTop));
    }

    /// <summary>
    /// Uses the primary work area rather than the virtual screen. For example, a 1920x1040 work
    /// area and a 72x40 window give Left 924 and Top 968. Max keeps an oversized window from moving
    /// above or left of the work area.
    /// </summary>
    protected void MoveToBottomCenter()
    {
        UpdateLayout();
        var width = ActualWidth > 0 ? ActualWidth : DesiredSize.Width;
        var height = ActualHeight > 0 ? ActualHeight : DesiredSize.Height;
        if (width <= 0 || double.IsNaN(width)) width = 72;
        if (height <= 0 || double.IsNaN(height)) height = 40;
        var work = SystemParameters.WorkArea;
        Left = Math.Max(work.Left, work.Left + (work.Width - width) / 2);
        Top = Math.Max(work.Top, work.Bottom - height - 32);
    }

    /// <summary>
    /// Without a background argument, uses a dark solid fill with a faint white border and a drop
    /// shadow.
    /// </summary>
    protected static Border Card(UIElement child, Brush? background = null)
    {
        return new Border
        {
            Background = background ?? new SolidColorBrush(Color.FromRgb(25, 28, 33)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(31, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12),
            Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 4, Opacity = 0.32 },
            Child = child
        };
    }

    /// <summary>
    /// The fixed 46-pixel height with a corner radius of 23 makes fully rounded ends.
    /// </summary>
    protected static Border DictationGlassPill(UIElement child)
    {
        return new Border
        {
            Width = 132,
            Height = 46,
            Background = new LinearGradientBrush(
                new GradientStopCollection
                {
                    new(Color.FromRgb(34, 44, 50), 0),
                    new(Color.FromRgb(13, 20, 24), 1)
                },
                new Point(0, 0),
                new Point(1, 1)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(23),
            Padding = new Thickness(18, 0, 18, 0),
            Child = child
        };
    }

    /// <summary>
    /// The default only hides the window; subclasses override it for other behaviour.
    /// </summary>
    protected virtual void OnEscape() => Hide();
}
