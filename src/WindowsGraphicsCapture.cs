using System.Runtime.InteropServices;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using WinRT;

namespace MelsaTra;

/// <summary>
/// One captured region as PNG. Left and Top are where the image starts, measured from the window's
/// GetWindowRect origin. Disposing clears the bytes, so screen pixels do not linger in memory
/// after their one use.
/// </summary>
internal sealed class WindowsCapturedPng(byte[] pngBytes, int left, int top, int width, int height) : IDisposable
{
    public byte[] PngBytes { get; } = pngBytes;
    public int Left { get; } = left;
    public int Top { get; } = top;
    public int Width { get; } = width;
    public int Height { get; } = height;

    public void Dispose() => Array.Clear(PngBytes);
}

/// <summary>
/// Reads a window's own pixels through Windows.Graphics.Capture, so windows covering it are not
/// captured in its place (a screen copy would take whatever is on top).
/// </summary>
internal static class WindowsGraphicsCapture
{
    // IID of Windows.Graphics.Capture.IGraphicsCaptureItem, asked of the interop factory.
    private static readonly Guid GraphicsCaptureItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    private static readonly Guid DxgiDeviceIid = new("54EC77FA-1377-44E6-8C32-88FD5F44C84C");
    private static readonly TimeSpan FrameTimeout = TimeSpan.FromSeconds(2);
    private const int DwmwaExtendedFrameBounds = 9;
    private const int D3dDriverTypeHardware = 1;
    private const int D3dDriverTypeWarp = 5;
    private const uint D3d11CreateDeviceBgraSupport = 0x20;
    private const uint D3d11SdkVersion = 7;

    /// <summary>
    /// Sent as the permission status: desktop apps need no consent for window capture, so the only
    /// question is whether this Windows build has the API.
    /// </summary>
    internal static string ScreenCaptureReadiness()
    {
        try
        {
            return GraphicsCaptureSession.IsSupported() ? "granted" : "unsupported";
        }
        catch
        {
            return "unsupported";
        }
    }

    /// <summary>
    /// The region is measured from GetWindowRect and clipped to what the window shows; null on any
    /// failure (no such window, minimised, no frame in time, region outside the window).
    /// </summary>
    internal static async Task<WindowsCapturedPng?> CaptureRegionPngAsync(
        nint hwnd,
        int left,
        int top,
        int width,
        int height)
    {
        try
        {
            if (width <= 0 || height <= 0 || !NativeMethods.GetWindowRect(hwnd, out var windowRect))
            {
                return null;
            }

            // The frame starts at the window's visible edge, which on Windows 10 and later lies inside
            // GetWindowRect's invisible resize border; regions are shifted by that margin.
            var (marginX, marginY) =
                DwmGetWindowAttribute(hwnd, DwmwaExtendedFrameBounds, out RECT visible, Marshal.SizeOf<RECT>()) == 0
                    ? (Math.Max(0, visible.Left - windowRect.Left), Math.Max(0, visible.Top - windowRect.Top))
                    : (0, 0);
            var frame = await CaptureFrameAsync(hwnd);
            if (frame is null)
            {
                return null;
            }

            using var bitmap = frame.Value.Bitmap;
            var x = Math.Max(0, left - marginX);
            var y = Math.Max(0, top - marginY);
            var right = Math.Min(frame.Value.ContentWidth, left - marginX + width);
            var bottom = Math.Min(frame.Value.ContentHeight, top - marginY + height);
            if (right <= x || bottom <= y)
            {
                return null;
            }

            var png = await EncodePngAsync(bitmap, x, y, right - x, bottom - y);
            return new WindowsCapturedPng(png, x + marginX, y + marginY, right - x, bottom - y);
        }
        catch
        {
            return null;
        }
    }

    private static async Task<(SoftwareBitmap Bitmap, int ContentWidth, int ContentHeight)?> CaptureFrameAsync(nint hwnd)
    {
        var item = CreateItemForWindow(hwnd);
        using var device = CreateDevice();
        // Free-threaded: frames arrive on a pool thread, so no dispatcher is needed and a blocked
        // UI thread cannot stall the capture.
        using var pool = Direct3D11CaptureFramePool.CreateFreeThreaded(
            device,
            DirectXPixelFormat.B8G8R8A8UIntNormalized,
            1,
            item.Size);
        using var session = pool.CreateCaptureSession(item);
        var arrived = new TaskCompletionSource<Direct3D11CaptureFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        pool.FrameArrived += (sender, _) =>
        {
            // Runs on a pool thread, where an exception would end the process; a frame arriving
            // after the wait gave up finds the pool closed.
            try
            {
                var next = sender.TryGetNextFrame();
                if (next is not null && !arrived.TrySetResult(next))
                {
                    next.Dispose();
                }
            }
            catch
            {
            }
        };
        try
        {
            // Hides the pointer from the picture; the property is missing before Windows 10 2004.
            session.IsCursorCaptureEnabled = false;
        }
        catch
        {
        }

        session.StartCapture();
        if (await Task.WhenAny(arrived.Task, Task.Delay(FrameTimeout)) != arrived.Task)
        {
            return null;
        }

        using var frame = await arrived.Task;
        var bitmap = await SoftwareBitmap.CreateCopyFromSurfaceAsync(frame.Surface, BitmapAlphaMode.Premultiplied);
        // The surface has the pool's size; only the content size holds the window's pixels, and a
        // window that grew since the pool was made has content past the surface.
        return (
            bitmap,
            Math.Min(frame.ContentSize.Width, bitmap.PixelWidth),
            Math.Min(frame.ContentSize.Height, bitmap.PixelHeight));
    }

    private static async Task<byte[]> EncodePngAsync(SoftwareBitmap bitmap, int x, int y, int width, int height)
    {
        using var stream = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        encoder.SetSoftwareBitmap(bitmap);
        encoder.BitmapTransform.Bounds = new BitmapBounds
        {
            X = (uint)x,
            Y = (uint)y,
            Width = (uint)width,
            Height = (uint)height,
        };
        await encoder.FlushAsync();
        var bytes = new byte[stream.Size];
        using var reader = new DataReader(stream.GetInputStreamAt(0));
        await reader.LoadAsync((uint)bytes.Length);
        reader.ReadBytes(bytes);
        return bytes;
    }

    private static GraphicsCaptureItem CreateItemForWindow(nint hwnd)
    {
        var factory = ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem");
        var interop = factory.AsInterface<IGraphicsCaptureItemInterop>();
        var iid = GraphicsCaptureItemIid;
        var pointer = interop.CreateForWindow(hwnd, ref iid);
        try
        {
            return GraphicsCaptureItem.FromAbi(pointer);
        }
        finally
        {
            Marshal.Release(pointer);
        }
    }

    /// <summary>
    /// The frame pool wants a WinRT Direct3D device; it wraps a D3D11 device made with BGRA
    /// support. A machine without a usable GPU falls back to the WARP software rasteriser.
    /// </summary>
    private static IDirect3DDevice CreateDevice()
    {
        var result = D3D11CreateDevice(0, D3dDriverTypeHardware, 0, D3d11CreateDeviceBgraSupport, 0, 0, D3d11SdkVersion, out var d3dDevice, 0, 0);
        if (result < 0)
        {
            Marshal.ThrowExceptionForHR(D3D11CreateDevice(0, D3dDriverTypeWarp, 0, D3d11CreateDeviceBgraSupport, 0, 0, D3d11SdkVersion, out d3dDevice, 0, 0));
        }

        nint dxgiDevice = 0;
        nint inspectable = 0;
        try
        {
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(d3dDevice, in DxgiDeviceIid, out dxgiDevice));
            Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice, out inspectable));
            return MarshalInterface<IDirect3DDevice>.FromAbi(inspectable);
        }
        finally
        {
            foreach (var pointer in new[] { inspectable, dxgiDevice, d3dDevice })
            {
                if (pointer != 0)
                {
                    Marshal.Release(pointer);
                }
            }
        }
    }

    [ComImport]
    [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        nint CreateForWindow(nint window, [In] ref Guid iid);

        nint CreateForMonitor(nint monitor, [In] ref Guid iid);
    }

    [DllImport("d3d11.dll")]
    private static extern int D3D11CreateDevice(
        nint adapter,
        int driverType,
        nint software,
        uint flags,
        nint featureLevels,
        uint featureLevelCount,
        uint sdkVersion,
        out nint device,
        nint featureLevel,
        nint immediateContext);

    [DllImport("d3d11.dll")]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out RECT value, int size);
}
