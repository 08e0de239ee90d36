using System.Runtime.InteropServices;

namespace MelsaTra;

/// <summary>
/// A PNG of the whole active window as the visual-draft context carries it. Width and Height are
/// pixels; LogicalBounds is the window rectangle divided by ScaleFactor. WindowId is the workspace
/// observation's windowRef for the same window, so a recapture can be matched to its grant.
/// </summary>
internal sealed record WindowsActiveWindowScreenshot(
    string ImageDataUrl,
    string MimeType,
    int ByteSize,
    int Width,
    int Height,
    double ScaleFactor,
    string AppId,
    string WindowId,
    string? WindowTitle,
    WindowsObservationBounds LogicalBounds,
    string CapturedAt,
    string Fingerprint)
{
    internal static WindowsActiveWindowScreenshot FromPng(
        byte[] png,
        int width,
        int height,
        double scaleFactor,
        string appId,
        int processId,
        nint hwnd,
        WindowsObservationBounds windowBounds,
        string? windowTitle,
        DateTimeOffset capturedAt)
    {
        return new WindowsActiveWindowScreenshot(
            "data:image/png;base64," + Convert.ToBase64String(png),
            "image/png",
            png.Length,
            width,
            height,
            scaleFactor,
            appId,
            WindowsWorkspaceObservationAdapter.WindowRef(appId, processId, hwnd.ToInt64(), windowBounds),
            string.IsNullOrWhiteSpace(windowTitle) ? null : windowTitle,
            new WindowsObservationBounds(
                windowBounds.X / scaleFactor,
                windowBounds.Y / scaleFactor,
                windowBounds.Width / scaleFactor,
                windowBounds.Height / scaleFactor),
            FinalPasteProtocol.FormatTimestamp(capturedAt),
            FinalPasteProtocol.Sha256Hex(png));
    }
}

internal static class WindowsActiveWindowScreenshotCapture
{
    /// <summary>
    /// Null on any failure, never a throw: the callers await it without a fault handler.
    /// </summary>
    internal static async Task<WindowsActiveWindowScreenshot?> CaptureAsync(nint hwnd, string bundleId, string windowTitle)
    {
        try
        {
            var processId = (int)NativeMethods.GetWindowProcessId(hwnd);
            if (processId <= 0 || !NativeMethods.GetWindowRect(hwnd, out var rect))
            {
                return null;
            }

            var width = rect.Right - rect.Left;
            var height = rect.Bottom - rect.Top;
            using var png = await WindowsGraphicsCapture.CaptureRegionPngAsync(hwnd, 0, 0, width, height);
            if (png is null)
            {
                return null;
            }

            var dpi = GetDpiForWindow(hwnd);
            return WindowsActiveWindowScreenshot.FromPng(
                png.PngBytes,
                png.Width,
                png.Height,
                dpi == 0 ? 1d : dpi / 96d,
                bundleId,
                processId,
                hwnd,
                // The observation adapter's bounds for this window, so WindowId equals its windowRef.
                new WindowsObservationBounds(rect.Left, rect.Top, width, height),
                windowTitle,
                DateTimeOffset.UtcNow);
        }
        catch
        {
            return null;
        }
    }

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);
}
