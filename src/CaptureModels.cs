/*
 * Immutable records carry the data of a capture-and-paste flow: the target to paste into, the
 * captured composer region and context, and the outcomes of a screen recapture or a local OCR
 * pass. Each result record pairs an observation dictionary with a failure code, and its factories
 * set exactly one of the two.
 */
using AutomationElement = System.Windows.Automation.AutomationElement;

namespace MelsaTra;

#nullable enable

/// <summary>
/// ContextComposerRegion is required here, whereas PasteTarget's ComposerRegion may be null.
/// </summary>
internal sealed record VisualTriggerPreparation(
    string RecipientName,
    PasteTarget PasteTarget,
    ComposerCaptureRegion ContextComposerRegion,
    CapturedContext Context,
    string? RecipientBinding = default,
    string? ThreadBinding = default,
    string? ConversationAnchor = default);

/// <summary>
/// Callers can test FailureCode for null to tell a captured observation from a rejection.
/// </summary>
internal sealed record ScreenTaskRecaptureResult(Dictionary<string, object?>? Observation, string? FailureCode)
{
    internal static ScreenTaskRecaptureResult Captured(Dictionary<string, object?> observation)
    {
        return new ScreenTaskRecaptureResult(observation, null);
    }

    internal static ScreenTaskRecaptureResult Rejected(string failureCode)
    {
        return new ScreenTaskRecaptureResult(null, failureCode);
    }
}

internal sealed record ScreenTaskLocalOcrResult(Dictionary<string, object?>? Observation, string? FailureCode)
{
    internal static ScreenTaskLocalOcrResult Captured(Dictionary<string, object?> observation)
    {
        return new ScreenTaskLocalOcrResult(observation, null);
    }

    internal static ScreenTaskLocalOcrResult Rejected(string failureCode)
    {
        return new ScreenTaskLocalOcrResult(null, failureCode);
    }
}

internal sealed record CapturedContext(
    string? Text,
    string? Source,
    object? Evidence,
    WindowsObservationElementCapture? ObservationCapture = default);

/// <summary>
/// The trailing binding and anchor strings default to null, the same as in
/// VisualTriggerPreparation.
/// </summary>
internal sealed record PasteTarget(
    IntPtr Hwnd,
    int Pid,
    string? BundleId,
    AutomationElement? FocusedElement,
    IntPtr FocusedHwnd,
    NativePoint RestorePoint,
    bool ClickBeforePaste,
    ComposerCaptureRegion? ComposerRegion = default,
    string? RecipientBinding = default,
    string? ThreadBinding = default,
    string? ConversationAnchor = default);
