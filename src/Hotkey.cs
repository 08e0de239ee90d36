/*
 * Turns low-level keyboard hook records into hotkey name strings and holds two small keyboard
 * gates. FromKeyboardEvent tries the side-specific virtual-key table first, then splits generic
 * modifier codes into left and right by scan code or flag bit, and otherwise builds a hex-coded
 * fallback name. ForwardedHotkeyGate records names for later one-shot matching, and
 * FinalPasteKeyboardGate decides which key messages to drop during a paste.
 */
namespace MelsaTra;

internal static class Hotkey
{
    public static string? FromKeyboardEvent(KbdLlHookStruct data)
    {
        var vkName = FromVirtualKey(data.vkCode);
        if (vkName is not null) return vkName;
        // For generic code 0x10, only scan code 0x36 gives "rightShift"; any other scan code, 0x2A
        // for example, gives "leftShift".
        if (data.vkCode == 0x10) return data.scanCode == 0x36 ? "rightShift" : "leftShift";
        if (data.vkCode == 0x11) return (data.flags & 0x01) == 0 ? "leftControl" : "rightControl";
        // Code 0x12 with any scan code other than 0x38 is not named here and falls through to the
        // fallback.
        if (data.vkCode == 0x12 && data.scanCode == 0x38) return (data.flags & 0x01) == 0 ? "leftOption" : "rightOption";
        // Two-digit uppercase hex, so vkCode 0x41 becomes "key:win-41".
        return $"key:win-{data.vkCode:X2}";
    }

    private static string? FromVirtualKey(uint vk)
    {
        return vk switch
        {
            0xa4 => "leftOption",
            0xa5 => "rightOption",
            0x5b => "leftCommand",
            0x5c => "rightCommand",
            0xa2 => "leftControl",
            0xa3 => "rightControl",
            0xa0 => "leftShift",
            0xa1 => "rightShift",
            _ => null
        };
    }
}

internal sealed class ForwardedHotkeyGate
{
    /// <summary>
    /// Ordinal comparison, so names must match exactly, including case.
    /// </summary>
    private readonly HashSet<string> activeHotkeys = new(StringComparer.Ordinal);

    internal void Remember(string hotkey) => activeHotkeys.Add(hotkey);

    /// <summary>
    /// Remove returns true only if the name was remembered, so each Remember allows one successful
    /// consume; remembering twice still allows only one.
    /// </summary>
    internal bool TryConsume(string hotkey) => activeHotkeys.Remove(hotkey);

    internal void Clear() => activeHotkeys.Clear();
}

internal static class FinalPasteKeyboardGate
{
    public static bool ShouldSwallow(FinalPastePhase phase, int message, uint virtualKey, bool suppressionGraceActive = false)
    {
        // An active grace flag skips the phase check; without it, only the three listed phases can
        // swallow anything.
        if (!suppressionGraceActive && phase is not (
            FinalPastePhase.Prepared or
            FinalPastePhase.AwaitingPerform or
            FinalPastePhase.Performing))
        {
            return false;
        }

        // Only virtual key 0x0D is swallowed, and only for the four key-down and key-up message
        // kinds.
        if (virtualKey != 0x0D) return false;
        return message is NativeMethods.WM_KEYDOWN or NativeMethods.WM_KEYUP or NativeMethods.WM_SYSKEYDOWN or NativeMethods.WM_SYSKEYUP;
    }
}
