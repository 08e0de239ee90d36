/*
 * Immutable records describe a final paste bound to a Windows destination, and the destination
 * turns itself into nested dictionaries with snake_case keys that a serializer can emit directly.
 */
namespace MelsaTra;

internal sealed record FinalPasteWindowsControl(string Fingerprint, string ControlType);
internal sealed record FinalPasteLocalAttachment(
    string ArtifactId,
    string FileName,
    string MimeType,
    string Sha256,
    int Utf8Bytes,
    string LocalPath);

internal sealed record FinalPasteWindowsDestination(
    int ProcessId,
    string DisplayLabel,
    string RecipientLabel,
    string ContextFingerprint,
    string[] UnavailableFields,
    FinalPasteWindowsApp App,
    FinalPasteWindowsWindow Window,
    FinalPasteWindowsControl Control)
{
    /// <summary>
    /// Builds a fresh dictionary on each call, always tagging the platform as "windows"; the
    /// UnavailableFields array goes in by reference, and the app and window entries carry only the
    /// executable, app user model id and hwnd.
    /// </summary>
    public Dictionary<string, object?> ToWireObject() => new()
    {
        ["platform"] = "windows",
        ["process_id"] = ProcessId,
        ["display_label"] = DisplayLabel,
        ["recipient_label"] = RecipientLabel,
        ["context_fingerprint"] = ContextFingerprint,
        ["unavailable_fields"] = UnavailableFields,
        ["app"] = new Dictionary<string, object?>
        {
            ["executable"] = App.Executable,
            ["app_user_model_id"] = App.AppUserModelId
        },
        ["window"] = new Dictionary<string, object?> { ["hwnd"] = Window.Hwnd },
        ["control"] = new Dictionary<string, object?>
        {
            ["fingerprint"] = Control.Fingerprint,
            ["control_type"] = Control.ControlType
        }
    };
}

/// <summary>
/// The attachment fields default to null and zero, so a binding for a paste without attachments can
/// omit both.
/// </summary>
internal sealed record FinalPasteBinding(
    string ProtocolVersion,
    string RequestId,
    string IntentId,
    string ActionPlanId,
    string ArtifactId,
    string PlanFingerprint,
    string BodySha256,
    int BodyUtf8Bytes,
    FinalPasteWindowsDestination Destination,
    string? AttachmentManifestSha256 = null,
    int AttachmentCount = 0);
