/*
 * Four records, two commands and two events, each build a string-keyed dictionary for the wire.
 * Each one starts from FinalPasteProtocol.BindingWireObject(Binding) and then sets "type" and its
 * own fields. Because "type" is written after that copy, it replaces any "type" key the binding
 * object held. Timestamps come in pairs, but only the text forms are serialized.
 */
using System.Collections.Immutable;
namespace MelsaTra;

/// <summary>
/// Preview request sent before approval. Attachments defaults to a default (uninitialized)
/// ImmutableArray, and ToWireObject enumerates it only when the binding's protocol version is
/// "welravik-final-paste/v2", so v2 callers must pass an initialized array, even an empty one.
/// </summary>
internal sealed record ShowFinalPastePreviewCommand(
    FinalPasteBinding Binding,
    NativePoint Anchor,
    string BodyText,
    ImmutableArray<byte> BodyBytes,
    DateTimeOffset PreparedAt,
    string PreparedAtText,
    DateTimeOffset ExpiresAt,
    string ExpiresAtText,
    ImmutableArray<FinalPasteLocalAttachment> Attachments = default)
{
    public Dictionary<string, object?> ToWireObject()
    {
        Dictionary<string, object?> value = FinalPasteProtocol.BindingWireObject(Binding);
        value["type"] = "show_final_paste_preview";
        value["anchor"] = new Dictionary<string, object?> { ["x"] = Anchor.X, ["y"] = Anchor.Y };
        value["body_text"] = BodyText;
        // For any other protocol version, no "attachments" key is written at all, not even an
        // empty one. Each attachment becomes a six-key dictionary. ToArray stores a finished array
        // rather than a lazy query.
        if (Binding.ProtocolVersion == "welravik-final-paste/v2")
            value["attachments"] = Attachments.Select(attachment => new Dictionary<string, object?>
            {
                ["artifact_id"] = attachment.ArtifactId,
                ["file_name"] = attachment.FileName,
                ["mime_type"] = attachment.MimeType,
                ["sha256"] = attachment.Sha256,
                ["utf8_bytes"] = attachment.Utf8Bytes,
                ["local_path"] = attachment.LocalPath,
            }).ToArray();
        // The PreparedAt and ExpiresAt values are not read here; the prebuilt text strings are
        // sent exactly as given.
        value["prepared_at"] = PreparedAtText;
        value["expires_at"] = ExpiresAtText;
        return value;
    }
}

/// <summary>
/// Asks for the paste to be carried out under LocalNonce. ClaimedAtText and PerformByText are sent,
/// while their DateTimeOffset twins stay local.
/// </summary>
internal sealed record PerformFinalPasteCommand(
    FinalPasteBinding Binding,
    string LocalNonce,
    DateTimeOffset ClaimedAt,
    string ClaimedAtText,
    DateTimeOffset PerformBy,
    string PerformByText)
{
    public Dictionary<string, object?> ToWireObject()
    {
        Dictionary<string, object?> value = FinalPasteProtocol.BindingWireObject(Binding);
        value["type"] = "perform_final_paste";
        value["local_nonce"] = LocalNonce;
        value["claimed_at"] = ClaimedAtText;
        value["perform_by"] = PerformByText;
        return value;
    }
}

/// <summary>
/// Event that reports a pending approval, identified by LocalNonce, with its request and expiry
/// text.
/// </summary>
internal sealed record FinalPasteApprovalRequestedEvent(
    FinalPasteBinding Binding,
    string LocalNonce,
    string RequestedAtText,
    string ExpiresAtText)
{
    public Dictionary<string, object?> ToWireObject()
    {
        Dictionary<string, object?> value = FinalPasteProtocol.BindingWireObject(Binding);
        value["type"] = "final_paste_approval_requested";
        value["local_nonce"] = LocalNonce;
        value["requested_at"] = RequestedAtText;
        value["expires_at"] = ExpiresAtText;
        return value;
    }
}

/// <summary>
/// Event that reports how a paste attempt ended, echoing LocalNonce and PerformByText.
/// </summary>
internal sealed record FinalPasteResultEvent(
    FinalPasteBinding Binding,
    string LocalNonce,
    string PerformByText,
    string ObservedAtText,
    FinalPasteOutcome Outcome,
    string FailureCode)
{
    public Dictionary<string, object?> ToWireObject()
    {
        Dictionary<string, object?> value = FinalPasteProtocol.BindingWireObject(Binding);
        value["type"] = "final_paste_result";
        value["local_nonce"] = LocalNonce;
        value["perform_by"] = PerformByText;
        value["observed_at"] = ObservedAtText;
        // Any value other than Pasted or Failed, including an undefined enum value, is sent as
        // "uncertain".
        value["outcome"] = Outcome switch
        {
            FinalPasteOutcome.Pasted => "pasted",
            FinalPasteOutcome.Failed => "failed",
            _ => "uncertain",
        };
        // Written for every outcome, including "pasted".
        value["failure_code"] = FailureCode;
        return value;
    }
}
