using System.Runtime.InteropServices;

namespace MelsaTra;

/// <summary>
/// Field order and widths must match the native low-level keyboard hook record, because lParam is
/// read directly into this layout; reordering or resizing a field shifts every later one.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct KbdLlHookStruct
{
    public uint vkCode;
    public uint scanCode;
    public uint flags;
    public uint time;
    public nint dwExtraInfo;
}

/// <summary>
/// StdCall matches how Windows invokes hook procedures; the delegate instance must stay referenced
/// while installed, or the collector frees the thunk.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.StdCall)]
internal delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

internal struct POINT
{
    public int X;
    public int Y;
}

internal struct RECT
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}

internal enum ForegroundWindowCommandKind
{
    Capture,
    Restore
}

/// <summary>
/// Reference-type targets let callers compare and null-check captured targets.
/// </summary>
internal interface IDictationInsertionPort<TTarget>
    where TTarget : class
{
    TTarget CaptureTarget();
    string OriginalValue(TTarget target);
    string CurrentValue(TTarget target);
    bool IsCurrentAndEligible(TTarget target);
    bool StopSelectionUnchanged(TTarget target);
    DictationTerminalResult DispatchDirect(
        string text,
        TTarget target,
        Func<bool> canStartMutation,
        Func<bool> canObserveResult);
}

internal enum FinalPasteOutcome
{
    Pasted,
    Failed,
    Uncertain
}

internal enum NativeAcceptanceEffect
{
    Paste,
    Copy,
    Select,
    Execute,
    DictationInsert,
    ProviderMutation
}

internal enum FinalPastePhase
{
    Idle,
    Prepared,
    AwaitingPerform,
    Performing
}
