/*
 * Holds one final-paste request through its life: a preview is received, approved by the user with
 * a local nonce, then claimed once by a perform command that re-checks everything before pasting.
 * The three private fields, preview, approvedNonce and performing, are the only state, and Phase
 * is derived from them. The required order is Receive, then Approve, then Perform; Reset and
 * ExpirePrepared clear a preview outside that flow. Perform consumes the claim before any check,
 * so each approval yields at most one paste attempt. Every outcome after the claim becomes a
 * FinalPasteResultEvent.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;

namespace MelsaTra;

/// <summary>
/// Result of re-checking the paste destination; a valid result must carry a non-null token, which
/// Perform hands unchanged to the paste callback.
/// </summary>
internal sealed record DestinationValidation(
    bool IsValid,
    string? FailureCode,
    object? RevalidatedToken)
{
    public static DestinationValidation ValidWith(object token) => new(true, null, token);
    public static DestinationValidation Invalid(string code) => new(false, code, null);
}

/// <summary>
/// What the paste callback reports; Failed and Uncertain carry a code that Perform copies into the
/// result event.
/// </summary>
internal sealed record PasteDispatch(FinalPasteOutcome Outcome, string? FailureCode)
{
    public static PasteDispatch Pasted { get; } = new(FinalPasteOutcome.Pasted, null);
    public static PasteDispatch Failed(string code) => new(FinalPasteOutcome.Failed, code);
    public static PasteDispatch Uncertain(string code) => new(FinalPasteOutcome.Uncertain, code);
}

internal sealed class FinalPasteStateMachine
{
    /// <summary>
    /// Time kept free before PerformBy for reporting the result. With PerformBy at T, a dispatch
    /// check at T-200ms gives T+50ms &gt;= T and fails, while T-300ms gives T-50ms and proceeds.
    /// </summary>
    internal static readonly TimeSpan ResultReportMargin = TimeSpan.FromMilliseconds(250);

    private ShowFinalPastePreviewCommand? preview;
    private string? approvedNonce;
    private bool performing;

    /// <summary>
    /// Performing takes precedence; otherwise no preview means Idle, a preview with a nonce means
    /// AwaitingPerform, and a preview without one means Prepared.
    /// </summary>
    public FinalPastePhase Phase =>
        performing ? FinalPastePhase.Performing
        : preview is null ? FinalPastePhase.Idle
        : approvedNonce is not null ? FinalPastePhase.AwaitingPerform
        : FinalPastePhase.Prepared;

    public string? CurrentRequestId => preview?.Binding.RequestId;

    public string? CurrentIntentId => preview?.Binding.IntentId;

    public bool Receive(ShowFinalPastePreviewCommand command, DateTimeOffset now)
    {
        // A newer preview may replace a prepared but unapproved one, but never an approved one or
        // one already expired on arrival.
        if (performing || now >= command.ExpiresAt || approvedNonce is not null)
        {
            return false;
        }

        preview = command;
        approvedNonce = null;
        return true;
    }

    public FinalPasteApprovalRequestedEvent? Approve(DateTimeOffset now, Func<string> nonce)
    {
        if (performing || preview is null || approvedNonce is not null)
        {
            return null;
        }

        // An expired preview is dropped rather than approved, and the caller sees the same null as
        // any other refusal.
        if (now >= preview.ExpiresAt)
        {
            preview = null;
            approvedNonce = null;
            return null;
        }

        var value = nonce();
        // A rejected nonce leaves the preview in place, so approval can be tried again.
        // FinalPasteNonce.Generate yields 64 characters, inside the 16 to 512 range.
        if (string.IsNullOrWhiteSpace(value) || value.Length < 16 || value.Length > 512)
        {
            return null;
        }

        approvedNonce = value;
        return new FinalPasteApprovalRequestedEvent(
            preview.Binding,
            value,
            FinalPasteProtocol.FormatTimestamp(now),
            preview.ExpiresAtText);
    }

    /// <summary>
    /// Adapter for paste callbacks that take no attachments; they are dropped before the call.
    /// </summary>
    public FinalPasteResultEvent? Perform(
        PerformFinalPasteCommand command,
        Func<DateTimeOffset> clock,
        Func<FinalPasteWindowsDestination, DestinationValidation> revalidate,
        Func<string, object?, PasteDispatch> paste) =>
        Perform(command, clock, revalidate, (body, _, token) => paste(body, token));

    public FinalPasteResultEvent? Perform(
        PerformFinalPasteCommand command,
        Func<DateTimeOffset> clock,
        Func<FinalPasteWindowsDestination, DestinationValidation> revalidate,
        Func<string, ImmutableArray<FinalPasteLocalAttachment>, object?, PasteDispatch> paste)
    {
        // Guards against a re-entrant call, for example from inside a callback; null means no
        // result event is produced.
        if (performing)
        {
            return null;
        }

        var start = clock();
        if (preview is null || approvedNonce is null)
        {
            // Nothing is claimed here, so the stored state stays untouched.
            return Failed(command, start, "claim_unavailable");
        }

        // Consume eagerly. Every pre-paste failure requires a fresh preview
        // instead of allowing a retry.
        var claimed = preview;
        var claimedNonce = approvedNonce;
        preview = null;
        approvedNonce = null;
        performing = true;

        try
        {
            if (!FinalPasteProtocol.BindingEquals(command.Binding, claimed.Binding))
            {
                return Failed(command, start, "binding_mismatch");
            }
            if (!string.Equals(command.LocalNonce, claimedNonce, StringComparison.Ordinal))
            {
                return Failed(command, start, "nonce_mismatch");
            }
            if (start >= command.PerformBy)
            {
                return Failed(command, start, "perform_expired");
            }

            // The helper is authoritative over its own retained bytes, not
            // merely over a preview message that is later echoed back.
            if (claimed.BodyBytes.Length != claimed.Binding.BodyUtf8Bytes ||
                FinalPasteProtocol.Sha256Hex(claimed.BodyBytes.AsSpan()) !=
                    claimed.Binding.BodySha256 ||
                !StrictBodyEquals(claimed))
            {
                // Length, SHA-256 and strict UTF-8 decoding must all agree with the binding, so
                // the text pasted is exactly the bytes that were hashed.
                return Failed(command, start, "stored_body_mismatch");
            }

            // A default ImmutableArray throws on Length and enumeration, so it is treated as
            // empty.
            var attachments = claimed.Attachments.IsDefault
                ? ImmutableArray<FinalPasteLocalAttachment>.Empty
                : claimed.Attachments;
            if (!StoredAttachmentsAreExact(attachments, claimed.Binding))
            {
                return Failed(command, start, "stored_attachment_mismatch");
            }

            var validation = revalidate(claimed.Binding.Destination);
            if (!validation.IsValid || validation.RevalidatedToken is null)
            {
                // The clock is read again because revalidation may take time; a missing failure
                // code becomes destination_uncertain.
                return Failed(command, clock(), validation.FailureCode ?? "destination_uncertain");
            }

            // Checked once more right before dispatch, since the file and destination checks above
            // consume time.
            var beforeDispatch = clock();
            if (beforeDispatch + ResultReportMargin >= command.PerformBy)
            {
                return Failed(command, beforeDispatch, "perform_expired");
            }

            var dispatch = paste(claimed.BodyText, attachments, validation.RevalidatedToken);
            var end = clock();
            // Only Pasted carries no code; any other outcome keeps the callback's code or falls
            // back to paste_failed.
            return dispatch.Outcome switch
            {
                FinalPasteOutcome.Pasted => new FinalPasteResultEvent(
                    command.Binding,
                    command.LocalNonce,
                    command.PerformByText,
                    FinalPasteProtocol.FormatTimestamp(end),
                    FinalPasteOutcome.Pasted,
                    null),
                var outcome => new FinalPasteResultEvent(
                    command.Binding,
                    command.LocalNonce,
                    command.PerformByText,
                    FinalPasteProtocol.FormatTimestamp(end),
                    outcome,
                    dispatch.FailureCode ?? "paste_failed"),
            };
        }
        catch
        {
            // Any exception from the checks or the callbacks is reported as Uncertain, since it
            // may have been thrown after part of the paste happened.
            return new FinalPasteResultEvent(
                command.Binding,
                command.LocalNonce,
                command.PerformByText,
                FinalPasteProtocol.FormatTimestamp(clock()),
                FinalPasteOutcome.Uncertain,
                "perform_uncertain");
        }
        finally
        {
            // Cleared on every path, so later requests are not blocked after a failure.
            performing = false;
        }
    }

    /// <summary>
    /// Ignored while a perform is running.
    /// </summary>
    public void Reset()
    {
        if (!performing)
        {
            preview = null;
            approvedNonce = null;
        }
    }

    /// <summary>
    /// Clears only a prepared, unapproved preview whose expiry has passed; approved previews are
    /// left for Perform, which enforces PerformBy.
    /// </summary>
    public bool ExpirePrepared(DateTimeOffset now)
    {
        if (performing || preview is null || approvedNonce is not null ||
            now < preview.ExpiresAt)
        {
            return false;
        }

        preview = null;
        approvedNonce = null;
        return true;
    }

    private static bool StrictBodyEquals(ShowFinalPastePreviewCommand command)
    {
        try
        {
            // throwOnInvalidBytes makes malformed UTF-8 throw, which the catch turns into false;
            // string == then compares ordinally with BodyText.
            var strictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
            return strictUtf8.GetString(command.BodyBytes.AsSpan()) == command.BodyText;
        }
        catch
        {
            return false;
        }
    }

    private static bool StoredAttachmentsAreExact(
        ImmutableArray<FinalPasteLocalAttachment> attachments,
        FinalPasteBinding binding)
    {
        // The count must match before any version rule is applied.
        if (attachments.Length != binding.AttachmentCount)
        {
            return false;
        }
        // Version v1 allows no attachments and no manifest hash; any version other than v1 or v2
        // is rejected.
        if (binding.ProtocolVersion == "welravik-final-paste/v1")
        {
            return attachments.IsEmpty && binding.AttachmentManifestSha256 is null;
        }
        if (binding.ProtocolVersion != "welravik-final-paste/v2" ||
            binding.AttachmentManifestSha256 is null)
        {
            return false;
        }

        // The manifest hash is only required to be present here; each file is checked against its
        // own entry.
        return AttachmentFilesAreExact(attachments);
    }

    /// <summary>
    /// An empty list passes. Each file must exist, not be a link, have the recorded length and hash
    /// to the recorded lowercase hex SHA-256; any I/O error fails the check.
    /// </summary>
    internal static bool AttachmentFilesAreExact(ImmutableArray<FinalPasteLocalAttachment> attachments)
    {
        foreach (var attachment in attachments)
        {
            try
            {
                var info = new FileInfo(attachment.LocalPath);
                if (!info.Exists || info.LinkTarget is not null || info.Length != attachment.Utf8Bytes)
                {
                    return false;
                }
                // FileShare.Read keeps other writers out while the file is hashed.
                using var stream = new FileStream(
                    info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant() !=
                    attachment.Sha256)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Builds a Failed result that echoes the command's binding, nonce and PerformBy text, stamped
    /// with the given time.
    /// </summary>
    private static FinalPasteResultEvent Failed(
        PerformFinalPasteCommand command,
        DateTimeOffset now,
        string code) =>
        new(
            command.Binding,
            command.LocalNonce,
            command.PerformByText,
            FinalPasteProtocol.FormatTimestamp(now),
            FinalPasteOutcome.Failed,
            code);
}
