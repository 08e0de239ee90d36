using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Automation;
using Microsoft.Win32.SafeHandles;

namespace MelsaTra;

/// <summary>
/// One look at a final-paste destination: the descriptor bound into the paste, plus the window,
/// process and control it was read from, which the descriptor alone cannot prove unchanged.
/// </summary>
internal sealed class WindowsDestinationCapture(
    FinalPasteWindowsDestination descriptor,
    IntPtr hwnd,
    int processId,
    int[] runtimeId,
    AutomationElement control)
{
    public FinalPasteWindowsDestination Descriptor { get; } = descriptor;
    public IntPtr Hwnd { get; } = hwnd;
    public int ProcessId { get; } = processId;
    public int[] RuntimeId { get; } = runtimeId;
    public AutomationElement Control { get; } = control;
}

internal static class WindowsFinalPasteDestinationAdapter
{
    private const int MaxLabelLength = 256;
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint StillActive = 259;

    /// <summary>
    /// The image's file name, or null for no process, one that has exited, or one this user may
    /// not query.
    /// </summary>
    internal static string? ExecutableForProcess(int pid)
    {
        if (pid <= 0)
        {
            return null;
        }

        try
        {
            using var process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
            if (process.IsInvalid || !GetExitCodeProcess(process, out var exitCode) || exitCode != StillActive)
            {
                return null;
            }

            var buffer = new StringBuilder(1024);
            var length = (uint)buffer.Capacity;
            return QueryFullProcessImageName(process, 0, buffer, ref length)
                ? NonBlank(Path.GetFileName(buffer.ToString(0, (int)length)))
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The focused control of the process. The descriptor holds nothing that changes while the user
    /// types (the control is named by runtime id and type, not by its value), so two captures of
    /// one destination give equal descriptors. Null, never a throw, when there is no such control.
    /// </summary>
    internal static WindowsDestinationCapture? Capture(
        IntPtr hwnd,
        int pid,
        string executable,
        string windowTitle,
        string? recipientLabel,
        string? contextText)
    {
        try
        {
            var control = AutomationElement.FocusedElement;
            if (control is null || control.Current.ProcessId != pid)
            {
                return null;
            }

            var runtimeId = control.GetRuntimeId();
            if (runtimeId is null || runtimeId.Length == 0)
            {
                return null;
            }

            var controlType = control.Current.ControlType.ProgrammaticName.Replace("ControlType.", "", StringComparison.Ordinal);
            var recipient = Bounded(recipientLabel);
            // Lenient UTF-8: a context cut inside a surrogate pair still hashes, the same way each time.
            var context = string.IsNullOrWhiteSpace(contextText) ? null : FinalPasteProtocol.Sha256Hex(Encoding.UTF8.GetBytes(contextText));
            var appUserModelId = AppUserModelIdForProcess(pid);
            // The decoder wants exactly the null optional fields named, in this order.
            var unavailable = new List<string>();
            if (recipient is null) unavailable.Add("recipient_label");
            if (context is null) unavailable.Add("context_fingerprint");
            if (appUserModelId is null) unavailable.Add("app.app_user_model_id");
            var descriptor = new FinalPasteWindowsDestination(
                pid,
                Bounded(windowTitle) ?? Bounded(executable)!,
                recipient!,
                context!,
                unavailable.ToArray(),
                new FinalPasteWindowsApp(executable, appUserModelId!),
                new FinalPasteWindowsWindow(FormattableString.Invariant($"0x{hwnd.ToInt64():X}")),
                new FinalPasteWindowsControl(
                    FinalPasteProtocol.Sha256Hex(string.Join('.', runtimeId) + ":" + controlType),
                    controlType));
            return new WindowsDestinationCapture(descriptor, hwnd, pid, runtimeId, control);
        }
        catch
        {
            return null;
        }
    }

    internal static string? Compare(FinalPasteWindowsDestination expected, FinalPasteWindowsDestination? current)
    {
        return current is null ? "destination_unavailable"
            : FinalPasteProtocol.DestinationEquals(expected, current) ? null
            : "destination_changed";
    }

    /// <summary>
    /// Equal descriptors are not enough: a reused window handle or a new control can describe
    /// alike, so the current capture must also keep the retained one's window, process and control.
    /// </summary>
    internal static DestinationValidation Validate(
        FinalPasteWindowsDestination expected,
        WindowsDestinationCapture? retained,
        WindowsDestinationCapture? current)
    {
        if (retained is null || current is null)
        {
            return DestinationValidation.Invalid("destination_unavailable");
        }

        if (Compare(expected, current.Descriptor) is { } failure)
        {
            return DestinationValidation.Invalid(failure);
        }

        return current.Hwnd == retained.Hwnd
            && current.ProcessId == retained.ProcessId
            && current.RuntimeId.SequenceEqual(retained.RuntimeId)
                ? DestinationValidation.ValidWith(current)
                : DestinationValidation.Invalid("destination_changed");
    }

    /// <summary>
    /// The value of a plain edit; a rich document (such as a mail body) has no value pattern, so its
    /// text is read instead.
    /// </summary>
    internal static string? ReadValue(WindowsDestinationCapture capture)
    {
        try
        {
            if (capture.Control.TryGetCurrentPattern(ValuePattern.Pattern, out var value))
            {
                return ((ValuePattern)value).Current.Value;
            }

            return capture.Control.TryGetCurrentPattern(TextPattern.Pattern, out var text)
                ? ((TextPattern)text).DocumentRange.GetText(-1)
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static string? AppUserModelIdForProcess(int pid)
    {
        using var process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (process.IsInvalid)
        {
            return null;
        }

        // 130 characters is the longest AppUserModelId; unpackaged processes have none.
        var buffer = new StringBuilder(131);
        var length = (uint)buffer.Capacity;
        return GetApplicationUserModelId(process, ref length, buffer) == 0 ? NonBlank(buffer.ToString()) : null;
    }

    private static string? Bounded(string? value)
    {
        var text = NonBlank(value?.Trim());
        if (text is null || text.Length <= MaxLabelLength)
        {
            return text;
        }

        // A cut between a surrogate pair would leave text that cannot be hashed or sent.
        return text[..(char.IsHighSurrogate(text[MaxLabelLength - 1]) ? MaxLabelLength - 1 : MaxLabelLength)];
    }

    private static string? NonBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(SafeProcessHandle process, out uint exitCode);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW", SetLastError = true)]
    private static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, StringBuilder name, ref uint size);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetApplicationUserModelId(SafeProcessHandle process, ref uint length, StringBuilder id);
}

/// <summary>
/// Whether pasted text arrived in a control whose value can be read. Line breaks are compared as
/// bare newlines, since edit controls store a pasted "\n" as "\r\n" or "\r".
/// </summary>
internal static class FinalPastePostcondition
{
    internal static bool IsVerified(string? before, string? after, string expected)
    {
        if (after is null || expected.Length == 0 || after == before)
        {
            return false;
        }

        var text = NormalizeLineBreaks(expected);
        return Occurrences(NormalizeLineBreaks(after), text) > Occurrences(NormalizeLineBreaks(before ?? ""), text);
    }

    private static string NormalizeLineBreaks(string value) => value.ReplaceLineEndings("\n");

    private static int Occurrences(string value, string text)
    {
        var count = 0;
        for (var index = value.IndexOf(text, StringComparison.Ordinal); index >= 0; index = value.IndexOf(text, index + text.Length, StringComparison.Ordinal))
        {
            count++;
        }

        return count;
    }
}
