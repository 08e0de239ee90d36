using System.Runtime.InteropServices;

namespace MelsaTra;

/// <summary>
/// user32, kernel32 and dwmapi calls of the overlay. The helpers are called from the UI thread,
/// the keyboard hook and pool threads, so they keep no shared state; the only state, the last
/// SendInput error, is per thread.
/// </summary>
internal static class NativeMethods
{
    internal const int WH_KEYBOARD_LL = 13;
    internal const int WM_KEYDOWN = 0x0100;
    internal const int WM_KEYUP = 0x0101;
    internal const int WM_SYSKEYDOWN = 0x0104;
    internal const int WM_SYSKEYUP = 0x0105;
    internal const uint LLKHF_INJECTED = 0x10;
    internal const uint LLKHF_LOWER_IL_INJECTED = 0x02;
    internal const int GwlExStyle = -20;
    internal const int WsExNoActivate = 0x08000000;
    internal const int WsExToolWindow = 0x00000080;
    internal const int WmMouseActivate = 0x0021;

    private const int SwRestore = 9;
    private const uint WmPaste = 0x0302;
    private const uint SmtoAbortIfHung = 0x0002;
    // A hung target answers WM_PASTE never; the caller reports the fallback as failed rather than
    // freezing the paste flow.
    private const uint PasteMessageTimeoutMs = 1000;
    private const uint InputMouse = 0;
    private const uint InputKeyboard = 1;
    private const uint KeyeventfKeyUp = 0x0002;
    private const uint KeyeventfUnicode = 0x0004;
    private const uint MouseeventfMove = 0x0001;
    private const uint MouseeventfLeftDown = 0x0002;
    private const uint MouseeventfLeftUp = 0x0004;
    private const uint MouseeventfVirtualDesk = 0x4000;
    private const uint MouseeventfAbsolute = 0x8000;
    private const ushort VkControl = 0x11;
    private const ushort VkV = 0x56;
    private const int SmXVirtualScreen = 76;
    private const int SmYVirtualScreen = 77;
    private const int SmCxVirtualScreen = 78;
    private const int SmCyVirtualScreen = 79;
    private const uint DwmwaSystemBackdropType = 38;
    private const int DwmsbtTransientWindow = 3;

    // Callers read the error after other native calls (foreground checks), which would overwrite
    // the thread's Win32 last error, so SendInput's own error is kept aside per thread.
    [ThreadStatic]
    private static int lastSendInputError;

    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
    internal static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern nint GetModuleHandle(string? lpModuleName);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    internal static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    internal static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    internal static extern bool IsWindow(nint hWnd);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool GetWindowRect(nint hWnd, out RECT lpRect);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW", SetLastError = true)]
    internal static extern int GetWindowLong(nint hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW", SetLastError = true)]
    internal static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextLengthW", SetLastError = true)]
    private static extern int GetWindowTextLength(nint hWnd);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetWindowText(nint hWnd, [Out] char[] lpString, int nMaxCount);

    [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetClassName(nint hWnd, [Out] char[] lpClassName, int nMaxCount);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetCursorPos(out POINT lpPoint);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetGUIThreadInfo(uint idThread, ref GuiThreadInfo pgui);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool BringWindowToTop(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetFocus(nint hWnd);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, Input[] pInputs, int cbSize);

    [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", SetLastError = true)]
    private static extern nint SendMessageTimeout(nint hWnd, uint msg, nint wParam, nint lParam, uint fuFlags, uint uTimeout, out nint lpdwResult);

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, uint dwAttribute, ref int pvAttribute, int cbAttribute);

    internal static uint GetWindowProcessId(nint hwnd)
    {
        if (hwnd == 0) return 0;
        return GetWindowThreadProcessId(hwnd, out var pid) == 0 ? 0 : pid;
    }

    internal static string GetWindowTitle(nint hwnd)
    {
        if (hwnd == 0) return "";
        var length = GetWindowTextLength(hwnd);
        if (length <= 0) return "";
        // The reported length may exceed the real one (mixed ANSI/Unicode), never fall short, so
        // the copy's own count is what is kept.
        var buffer = new char[length + 1];
        var copied = GetWindowText(hwnd, buffer, buffer.Length);
        return copied <= 0 ? "" : new string(buffer, 0, copied);
    }

    internal static string GetWindowClassName(nint hwnd)
    {
        if (hwnd == 0) return "";
        // Window class names are at most 256 characters.
        var buffer = new char[257];
        var copied = GetClassName(hwnd, buffer, buffer.Length);
        return copied <= 0 ? "" : new string(buffer, 0, copied);
    }

    internal static NativePoint GetCursorPoint()
    {
        return GetCursorPos(out var point) ? new NativePoint(point.X, point.Y) : new NativePoint(0, 0);
    }

    /// <summary>
    /// Focus is per GUI thread, so the window's own thread is asked; thread 0 would mean the
    /// foreground thread, which may not own this window.
    /// </summary>
    internal static nint GetFocusedWindow(nint hwnd)
    {
        if (hwnd == 0) return 0;
        var thread = GetWindowThreadProcessId(hwnd, out _);
        if (thread == 0) return 0;
        var info = new GuiThreadInfo { Size = (uint)Marshal.SizeOf<GuiThreadInfo>() };
        return GetGUIThreadInfo(thread, ref info) ? info.Focus : 0;
    }

    /// <summary>
    /// Windows refuses SetForegroundWindow to a process that does not own the foreground, unless
    /// its thread shares the foreground thread's input; no synthetic Alt press is used, since it
    /// could fire a user's Alt hotkey.
    /// </summary>
    internal static bool ForceForegroundWindow(nint hwnd)
    {
        if (hwnd == 0 || !IsWindow(hwnd)) return false;
        if (IsIconic(hwnd)) ShowWindow(hwnd, SwRestore);
        var foreground = GetForegroundWindow();
        var foregroundThread = foreground == 0 ? 0 : GetWindowThreadProcessId(foreground, out _);
        var currentThread = GetCurrentThreadId();
        var attached = foregroundThread != 0 && foregroundThread != currentThread
            && AttachThreadInput(currentThread, foregroundThread, true);
        try
        {
            BringWindowToTop(hwnd);
            SetForegroundWindow(hwnd);
        }
        finally
        {
            if (attached) AttachThreadInput(currentThread, foregroundThread, false);
        }
        return GetForegroundWindow() == hwnd;
    }

    /// <summary>
    /// SetFocus only reaches windows of the calling thread's input queue, so the call is made while
    /// attached to the target window's thread.
    /// </summary>
    internal static void FocusWindow(nint hwnd, nint focusedHwnd)
    {
        if (hwnd == 0 || focusedHwnd == 0) return;
        var targetThread = GetWindowThreadProcessId(hwnd, out _);
        var currentThread = GetCurrentThreadId();
        var attached = targetThread != 0 && targetThread != currentThread
            && AttachThreadInput(currentThread, targetThread, true);
        try { SetFocus(focusedHwnd); }
        finally
        {
            if (attached) AttachThreadInput(currentThread, targetThread, false);
        }
    }

    /// <summary>
    /// The position travels with both button events in one SendInput, so no user mouse move can
    /// fall between moving and clicking.
    /// </summary>
    internal static void ClickAt(NativePoint point)
    {
        var left = GetSystemMetrics(SmXVirtualScreen);
        var top = GetSystemMetrics(SmYVirtualScreen);
        var width = Math.Max(2, GetSystemMetrics(SmCxVirtualScreen));
        var height = Math.Max(2, GetSystemMetrics(SmCyVirtualScreen));
        // Absolute coordinates are normalised to 0..65535 across the virtual desktop.
        var dx = (int)Math.Round((Math.Round(point.X) - left) * 65535.0 / (width - 1));
        var dy = (int)Math.Round((Math.Round(point.Y) - top) * 65535.0 / (height - 1));
        const uint at = MouseeventfMove | MouseeventfAbsolute | MouseeventfVirtualDesk;
        Send([MouseInput(dx, dy, at | MouseeventfLeftDown), MouseInput(dx, dy, at | MouseeventfLeftUp)]);
    }

    /// <summary>
    /// One SendInput keeps the four events together, so user typing cannot fall between them.
    /// </summary>
    internal static int SendCtrlV()
    {
        return Send([
            KeyInput(VkControl, 0, 0),
            KeyInput(VkV, 0, 0),
            KeyInput(VkV, 0, KeyeventfKeyUp),
            KeyInput(VkControl, 0, KeyeventfKeyUp),
        ]);
    }

    /// <summary>
    /// A surrogate pair is sent as its two units; the receiving window joins them.
    /// </summary>
    internal static int SendUnicodeText(string text)
    {
        var inputs = new Input[text.Length * 2];
        for (var i = 0; i < text.Length; i++)
        {
            inputs[2 * i] = KeyInput(0, text[i], KeyeventfUnicode);
            inputs[2 * i + 1] = KeyInput(0, text[i], KeyeventfUnicode | KeyeventfKeyUp);
        }
        return Send(inputs);
    }

    internal static bool SendPasteMessage(nint hwnd)
    {
        return SendMessageTimeout(hwnd, WmPaste, 0, 0, SmtoAbortIfHung, PasteMessageTimeoutMs, out _) != 0;
    }

    internal static int LastError() => lastSendInputError;

    internal static uint GetClipboardSequence() => GetClipboardSequenceNumber();

    /// <summary>
    /// Windows before 11 22H2 has no system backdrop and answers with an error; the overlay then
    /// keeps its own card background, so any failure only returns false.
    /// </summary>
    internal static bool TryEnableAcrylicBackdrop(nint hwnd)
    {
        try
        {
            var backdrop = DwmsbtTransientWindow;
            return DwmSetWindowAttribute(hwnd, DwmwaSystemBackdropType, ref backdrop, sizeof(int)) >= 0;
        }
        catch
        {
            return false;
        }
    }

    private static int Send(Input[] inputs)
    {
        if (inputs.Length == 0) return 0;
        var sent = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>());
        lastSendInputError = Marshal.GetLastPInvokeError();
        return (int)sent;
    }

    private static Input KeyInput(ushort virtualKey, ushort scan, uint flags) => new()
    {
        Type = InputKeyboard,
        Data = new InputUnion { Keyboard = new KeybdInput { VirtualKey = virtualKey, Scan = scan, Flags = flags } },
    };

    private static Input MouseInput(int dx, int dy, uint flags) => new()
    {
        Type = InputMouse,
        Data = new InputUnion { Mouse = new MouseInputData { Dx = dx, Dy = dy, Flags = flags } },
    };

    // Win32 INPUT: the union is as large as its largest member, MOUSEINPUT, so both members are
    // declared for the struct to have the size SendInput checks against cbSize.
    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion Data;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MouseInputData Mouse;
        [FieldOffset(0)] public KeybdInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInputData
    {
        public int Dx;
        public int Dy;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeybdInput
    {
        public ushort VirtualKey;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct GuiThreadInfo
    {
        public uint Size;
        public uint Flags;
        public nint Active;
        public nint Focus;
        public nint Capture;
        public nint MenuOwner;
        public nint MoveSize;
        public nint Caret;
        public RECT CaretRect;
    }
}
