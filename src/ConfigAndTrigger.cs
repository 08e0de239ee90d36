/*
 * Holds the settings record with its defaults and an acceptance-profile variant, a static policy
 * that decides whether acceptance safe mode blocks effects and how effects are named on the wire,
 * and two trigger records. The "local-safe-operational" profile is matched by exact,
 * case-sensitive comparison both here and in the policy.
 */
namespace MelsaTra;

internal sealed record Config(
    bool Enabled,
    string Hotkey,
    bool HostManagedCursorShortcut,
    bool ActionEnabled,
    string ActionHotkey,
    bool HostManagedActionShortcut,
    bool VoiceInputEnabled,
    string VoiceInputHotkey,
    bool HostManagedVoiceInputShortcut,
    List<string> Allowlist,
    bool ScreenObservationEnabled,
    bool ScreenVisualObservationEnabled,
    bool AcceptanceSafeMode)
{
    /// <summary>
    /// Only the main hotkey feature starts enabled; action, voice input, screen observation and
    /// safe mode start off, and the allowlist holds desktop messaging and mail bundle ids.
    /// </summary>
    public static Config Default => new(
        true,
        "rightOption",
        false,
        false,
        "leftOption",
        false,
        false,
        "rightControl",
        false,
        [
            "net.whatsapp.WhatsApp",
            "com.tinyspeck.slackmacgap",
            "com.hnc.Discord",
            "ru.keepcoder.Telegram",
            "org.whispersystems.signal-desktop",
            "com.tencent.xinWeChat",
            "com.microsoft.Outlook",
            "com.microsoft.teams2",
            "com.microsoft.teams",
        ],
        false,
        false,
        false);

    /// <summary>
    /// Any other string, including a different casing of the profile name, returns the unchanged
    /// Default; the safe variant also empties the allowlist.
    /// </summary>
    internal static Config InitialForAcceptanceProfile(string profile)
    {
        return string.Equals(
            profile,
            "local-safe-operational",
            StringComparison.Ordinal)
            ? Default with
            {
                Enabled = false,
                ActionEnabled = false,
                VoiceInputEnabled = false,
                Allowlist = [],
                AcceptanceSafeMode = true,
            }
            : Default;
    }
}

internal static class NativeAcceptanceSafetyPolicy
{
    internal static bool IsEnvironmentRequested(string? profile)
    {
        return string.Equals(profile, "local-safe-operational", StringComparison.Ordinal);
    }

    /// <summary>
    /// Either source alone turns safe mode on, so the wire cannot switch off safe mode that the
    /// environment requested.
    /// </summary>
    internal static bool ResolveSafeMode(bool environmentRequested, bool wireRequested)
    {
        return environmentRequested | wireRequested;
    }

    /// <summary>
    /// Asks Allows with safe mode on for every enum member; as Allows is written, this returns true
    /// for every member.
    /// </summary>
    internal static bool AllEffectsBlocked()
    {
        return Enum.GetValues<NativeAcceptanceEffect>().All(effect => !Allows(true, effect));
    }

    /// <summary>
    /// The two-word members are special-cased to get an underscore; every other member is just
    /// lowercased, so a multi-word member added later would lose its word break.
    /// </summary>
    internal static string WireEffect(NativeAcceptanceEffect effect)
    {
        return effect == NativeAcceptanceEffect.DictationInsert
            ? "dictation_insert"
            : effect == NativeAcceptanceEffect.ProviderMutation
                ? "provider_mutation"
                : effect.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// The effect is discarded, so the result depends only on the flag: safe mode blocks all
    /// effects, otherwise all are allowed.
    /// </summary>
    internal static bool Allows(bool acceptanceSafeMode, NativeAcceptanceEffect effect)
    {
        _ = effect;
        return !acceptanceSafeMode;
    }
}

/// <summary>
/// The workspace observation and visual screenshot default to null when the caller omits them.
/// </summary>
internal sealed record Trigger(
    string RequestId,
    string BundleId,
    int Pid,
    NativePoint Point,
    string ContextText,
    string RecipientName,
    PasteTarget PasteTarget,
    FinalPasteWindowsDestination FinalPasteDestination,
    object ContextSnapshot,
    Dictionary<string, object?>? WorkspaceObservation = null,
    WindowsActiveWindowScreenshot? VisualScreenshot = null);
/// <summary>
/// Carries a window handle and title alongside the same request, bundle, process and point fields
/// as Trigger.
/// </summary>
internal sealed record TriggerSeed(
    string RequestId,
    string BundleId,
    int Pid,
    NativePoint Point,
    nint Hwnd,
    string WindowTitle);
