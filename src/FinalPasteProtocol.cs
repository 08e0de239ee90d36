/*
 * Decodes the JSON messages of a final-paste protocol (a preview command, a perform command, an
 * approval-requested event and a result event) into typed records, returning null on any violation
 * instead of throwing. Each Decode method first gets the allowed binding keys from
 * protocol_version through BindingKeys, then requires exactly those keys plus its own and the
 * expected "type". DecodeBinding then parses the shared binding, including the nested Windows
 * destination and, for Version2, the attachment fields. Helpers enforce bounded strings, lowercase
 * 64-digit hex digests and canonical millisecond UTC timestamps. BindingWireObject,
 * FormatTimestamp and Sha256Hex produce the same canonical forms that the decoders check, and
 * BindingEquals compares two decoded bindings.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MelsaTra;

internal static class FinalPasteProtocol
{
    /// <summary>
    /// Under this version the binding has no attachment fields, and a message that carries them, or
    /// an attachments array, is rejected.
    /// </summary>
    public const string Version = "welravik-final-paste/v1";

    /// <summary>
    /// Adds attachment_manifest_sha256 and attachment_count to the binding, and an attachments
    /// array to the preview command.
    /// </summary>
    public const string Version2 = "welravik-final-paste/v2";

    /// <summary>
    /// Keys that every message must carry. "type" is listed so HasExactKeys accepts it. BindingKeys
    /// returns this same instance for Version, so callers only union with it and never change it.
    /// </summary>
    private static readonly HashSet<string> BaseBindingKeys =
    [
        "type",
        "protocol_version",
        "request_id",
        "intent_id",
        "action_plan_id",
        "artifact_id",
        "plan_fingerprint",
        "body_sha256",
        "body_utf8_bytes",
        "destination"
    ];

    /// <summary>
    /// These are unioned with BaseBindingKeys only when protocol_version is Version2.
    /// </summary>
    private static readonly HashSet<string> V2BindingKeys =
    [
        "attachment_manifest_sha256",
        "attachment_count"
    ];

    /// <summary>
    /// Only lowercase hex matches, so an uppercase digest is rejected. Sha256Hex lowercases its
    /// output for this reason.
    /// </summary>
    internal static readonly Regex Hex64 = new("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// The first character must be a lowercase letter or digit, and the whole code is 1 to 128
    /// characters long.
    /// </summary>
    private static readonly Regex FailureCode = new("^[a-z0-9][a-z0-9._:-]{0,127}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// "0x" followed by 1 to 16 hex digits in either case, for example "0x1A2b".
    /// </summary>
    private static readonly Regex Hwnd = new("^0x[0-9A-Fa-f]{1,16}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Exactly three fraction digits and a literal Z. Offsets such as +00:00, or a missing
    /// fraction, do not match.
    /// </summary>
    private static readonly Regex CanonicalTimestamp = new(
        "^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}\\.[0-9]{3}Z$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Writes no BOM and throws on invalid input, so a lone surrogate makes GetBytes throw instead
    /// of being replaced silently.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);

    /// <summary>
    /// Decodes a preview and ties its body text to the binding, so the returned body is exactly the
    /// text whose length and digest the binding commits to.
    /// </summary>
    public static ShowFinalPastePreviewCommand? DecodePreview(JsonElement value)
    {
        var bindingKeys = BindingKeys(value);
        if (bindingKeys is null)
        {
            return null;
        }

        // The "attachments" key is expected only under Version2. A Version preview that has it
        // fails the exact-key check.
        var expectedKeys = bindingKeys.Union(["anchor", "body_text", "prepared_at", "expires_at"]);
        if (String(value, "protocol_version") == Version2)
        {
            expectedKeys = expectedKeys.Append("attachments");
        }

        if (
            !HasExactKeys(
                value,
                expectedKeys)
            || String(value, "type") != "show_final_paste_preview"
        )
        {
            return null;
        }

        var binding = DecodeBinding(value);
        var bodyText = String(value, "body_text");
        var preparedAt = String(value, "prepared_at");
        var expiresAt = String(value, "expires_at");
        // The checks run in order and stop at the first failure, so TryAttachments only ever sees
        // a non-null binding. prepared_at must be strictly earlier than expires_at.
        if (
            binding is null
            || bodyText is null
            || !HasOnlyUnicodeScalars(bodyText)
            || !TryTimestamp(preparedAt, out var preparedAtValue)
            || !TryTimestamp(expiresAt, out var expiresAtValue)
            || preparedAtValue >= expiresAtValue
            || !TryPoint(value, "anchor", out var anchor)
            || !TryAttachments(value, binding, out var attachments)
        )
        {
            return null;
        }

        byte[] bytes;
        try
        {
            // HasOnlyUnicodeScalars has already rejected unpaired surrogates. This catch is a
            // second guard around the strict encoder.
            bytes = StrictUtf8.GetBytes(bodyText);
        }
        catch
        {
            return null;
        }

        // Both the byte count and the digest must match. For example, a body of "é" encodes to 2
        // bytes, so body_utf8_bytes must be 2 and body_sha256 must be the hash of those 2 bytes.
        if (
            bytes.Length != binding.BodyUtf8Bytes
            || !Sha256Hex(bytes).Equals(binding.BodySha256, StringComparison.Ordinal)
        )
        {
            return null;
        }

        // The command keeps both the parsed timestamps and their original wire strings.
        return new ShowFinalPastePreviewCommand(
            binding,
            anchor,
            bodyText,
            ImmutableArray.ToImmutableArray(bytes),
            preparedAtValue,
            preparedAt,
            expiresAtValue,
            expiresAt,
            attachments);
    }

    /// <summary>
    /// A perform command is the binding plus a local nonce of 16 to 512 characters, with claimed_at
    /// strictly earlier than perform_by.
    /// </summary>
    public static PerformFinalPasteCommand? DecodePerform(JsonElement value)
    {
        var bindingKeys = BindingKeys(value);
        if (bindingKeys is null)
        {
            return null;
        }

        if (!HasExactKeys(
                value,
                bindingKeys.Union(["local_nonce", "claimed_at", "perform_by"]))
            || String(value, "type") != "perform_final_paste")
        {
            return null;
        }

        var binding = DecodeBinding(value);
        var localNonce = BoundedString(String(value, "local_nonce"), 16, 512);
        var claimedAt = String(value, "claimed_at");
        var performBy = String(value, "perform_by");
        if (
            binding is null
            || localNonce is null
            || !TryTimestamp(claimedAt, out var claimedAtValue)
            || !TryTimestamp(performBy, out var performByValue)
            || claimedAtValue >= performByValue
        )
        {
            return null;
        }

        return new PerformFinalPasteCommand(
            binding,
            localNonce,
            claimedAtValue,
            claimedAt,
            performByValue,
            performBy);
    }

    /// <summary>
    /// Validates the nonce and the timestamp order the same way as DecodePerform. Only the original
    /// timestamp strings are passed on to the event, not the parsed values.
    /// </summary>
    public static FinalPasteApprovalRequestedEvent? DecodeApprovalRequested(JsonElement value)
    {
        var bindingKeys = BindingKeys(value);
        if (bindingKeys is null)
        {
            return null;
        }

        if (!HasExactKeys(
                value,
                bindingKeys.Union(["local_nonce", "requested_at", "expires_at"]))
            || String(value, "type") != "final_paste_approval_requested")
        {
            return null;
        }

        var binding = DecodeBinding(value);
        var localNonce = BoundedString(String(value, "local_nonce"), 16, 512);
        var requestedAt = String(value, "requested_at");
        var expiresAt = String(value, "expires_at");
        if (
            binding is null
            || localNonce is null
            || !TryTimestamp(requestedAt, out var requestedAtValue)
            || !TryTimestamp(expiresAt, out var expiresAtValue)
            || requestedAtValue >= expiresAtValue
        )
        {
            return null;
        }

        return new FinalPasteApprovalRequestedEvent(binding, localNonce, requestedAt, expiresAt);
    }

    /// <summary>
    /// Both perform_by and observed_at only need to be canonical timestamps. They are not compared
    /// with each other.
    /// </summary>
    public static FinalPasteResultEvent? DecodeResult(JsonElement value)
    {
        var bindingKeys = BindingKeys(value);
        if (bindingKeys is null)
        {
            return null;
        }

        if (
            !HasExactKeys(
                value,
                bindingKeys.Union(
                [
                    "local_nonce",
                    "perform_by",
                    "observed_at",
                    "outcome",
                    "failure_code"
                ])
            )
            || String(value, "type") != "final_paste_result"
        )
        {
            return null;
        }

        var binding = DecodeBinding(value);
        var localNonce = BoundedString(String(value, "local_nonce"), 16, 512);
        var performBy = String(value, "perform_by");
        var observedAt = String(value, "observed_at");
        var outcomeWire = String(value, "outcome");
        // failure_code must be present. It may be null, but if it is a string it must not be
        // blank.
        var failureCode = NullableString(value, "failure_code", out var failureCodeValid);
        // An outcome string outside the three listed values maps to null, and the check below then
        // rejects the message.
        var outcome = outcomeWire switch
        {
            "pasted" => FinalPasteOutcome.Pasted,
            "failed" => FinalPasteOutcome.Failed,
            "uncertain" => FinalPasteOutcome.Uncertain,
            _ => (FinalPasteOutcome?)null
        };

        // "pasted" requires a null failure_code, while "failed" and "uncertain" require one that
        // matches FailureCode. For example, "failed" with a null failure_code is rejected.
        if (
            binding is null
            || localNonce is null
            || outcome is null
            || !failureCodeValid
            || !TryTimestamp(performBy, out _)
            || !TryTimestamp(observedAt, out _)
            || ((outcome == FinalPasteOutcome.Pasted) != (failureCode is null))
            || (failureCode is not null && !FailureCode.IsMatch(failureCode))
        )
        {
            return null;
        }

        return new FinalPasteResultEvent(
            binding,
            localNonce,
            performBy,
            observedAt,
            outcome.Value,
            failureCode);
    }

    /// <summary>
    /// Builds the binding's key/value form using the same key names DecodeBinding reads, but
    /// without "type". The two attachment keys are added only for Version2, which matches what
    /// BindingKeys expects.
    /// </summary>
    internal static Dictionary<string, object?> BindingWireObject(FinalPasteBinding binding)
    {
        var value = new Dictionary<string, object?>
        {
            ["protocol_version"] = binding.ProtocolVersion,
            ["request_id"] = binding.RequestId,
            ["intent_id"] = binding.IntentId,
            ["action_plan_id"] = binding.ActionPlanId,
            ["artifact_id"] = binding.ArtifactId,
            ["plan_fingerprint"] = binding.PlanFingerprint,
            ["body_sha256"] = binding.BodySha256,
            ["body_utf8_bytes"] = binding.BodyUtf8Bytes,
            ["destination"] = binding.Destination.ToWireObject()
        };
        if (binding.ProtocolVersion == Version2)
        {
            value["attachment_manifest_sha256"] = binding.AttachmentManifestSha256;
            value["attachment_count"] = binding.AttachmentCount;
        }

        return value;
    }

    /// <summary>
    /// Compares every field with ordinal string equality. Version bindings always have a null
    /// manifest and a count of 0, so those fields compare equal between them.
    /// </summary>
    internal static bool BindingEquals(FinalPasteBinding left, FinalPasteBinding right)
    {
        return
            left.ProtocolVersion == right.ProtocolVersion &&
            left.RequestId == right.RequestId &&
            left.IntentId == right.IntentId &&
            left.ActionPlanId == right.ActionPlanId &&
            left.ArtifactId == right.ArtifactId &&
            left.PlanFingerprint == right.PlanFingerprint &&
            left.BodySha256 == right.BodySha256 &&
            left.BodyUtf8Bytes == right.BodyUtf8Bytes &&
            left.AttachmentManifestSha256 == right.AttachmentManifestSha256 &&
            left.AttachmentCount == right.AttachmentCount &&
            DestinationEquals(left.Destination, right.Destination);
    }

    /// <summary>
    /// UnavailableFields is compared in order, so the same names in a different order are unequal.
    /// App, Window and Control are compared with their == operator.
    /// </summary>
    internal static bool DestinationEquals(
        FinalPasteWindowsDestination left,
        FinalPasteWindowsDestination right)
    {
        return
            left.ProcessId == right.ProcessId &&
            left.DisplayLabel == right.DisplayLabel &&
            left.RecipientLabel == right.RecipientLabel &&
            left.ContextFingerprint == right.ContextFingerprint &&
            left.UnavailableFields.SequenceEqual(right.UnavailableFields, StringComparer.Ordinal) &&
            left.App == right.App &&
            left.Window == right.Window &&
            left.Control == right.Control;
    }

    /// <summary>
    /// Converts to UTC and writes exactly three fraction digits, which is the form
    /// CanonicalTimestamp and TryTimestamp accept.
    /// </summary>
    internal static string FormatTimestamp(DateTimeOffset value)
    {
        return value.ToUniversalTime().ToString(
            "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
            CultureInfo.InvariantCulture);
    }

    internal static string Sha256Hex(ReadOnlySpan<byte> value)
    {
        // Convert.ToHexString returns uppercase, so the result is lowercased to match Hex64 and
        // the digests received on the wire.
        return Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant();
    }

    /// <summary>
    /// Uses StrictUtf8, so a string containing a lone surrogate throws instead of being hashed.
    /// </summary>
    internal static string Sha256Hex(string value)
    {
        return Sha256Hex(StrictUtf8.GetBytes(value));
    }

    /// <summary>
    /// Parses the fields shared by every message type. For Version2 it requires a manifest digest
    /// and an attachment count from 0 to 5. For Version it rejects either attachment key if it is
    /// present at all.
    /// </summary>
    private static FinalPasteBinding? DecodeBinding(JsonElement value)
    {
        var protocolVersion = NonEmpty(String(value, "protocol_version"));
        var requestId = BoundedString(String(value, "request_id"), 1, 512);
        var intentId = BoundedString(String(value, "intent_id"), 1, 512);
        var actionPlanId = BoundedString(String(value, "action_plan_id"), 1, 512);
        var artifactId = BoundedString(String(value, "artifact_id"), 1, 512);
        var planFingerprint = String(value, "plan_fingerprint");
        var bodySha256 = String(value, "body_sha256");
        var bodyUtf8Bytes = NonNegativeInt(value, "body_utf8_bytes");
        string? attachmentManifestSha256 = null;
        // This stays 0 for Version bindings, which BindingEquals relies on when comparing them.
        var attachmentCountValue = 0;
        // The version is checked first because it decides which attachment rules apply.
        if (protocolVersion != Version && protocolVersion != Version2)
        {
            return null;
        }

        if (protocolVersion == Version2)
        {
            attachmentManifestSha256 = String(value, "attachment_manifest_sha256");
            // A missing, negative or non-integer count becomes -1, so the range check below
            // rejects it.
            attachmentCountValue = NonNegativeInt(value, "attachment_count") ?? -1;
            if (
                attachmentManifestSha256 is null ||
                !Hex64.IsMatch(attachmentManifestSha256) ||
                attachmentCountValue is < 0 or > 5
            )
            {
                return null;
            }
        }
        else if (
            value.TryGetProperty("attachment_manifest_sha256", out _) ||
            value.TryGetProperty("attachment_count", out _)
        )
        {
            return null;
        }

        // The ids must be 1 to 512 characters and not blank. Both digests must be lowercase
        // 64-digit hex.
        if (
            requestId is null || intentId is null || actionPlanId is null ||
            artifactId is null || planFingerprint is null || !Hex64.IsMatch(planFingerprint) ||
            bodySha256 is null || !Hex64.IsMatch(bodySha256) ||
            bodyUtf8Bytes is null || !value.TryGetProperty("destination", out var destination)
        )
        {
            return null;
        }

        var parsedDestination = DecodeDestination(destination);
        return parsedDestination is null
            ? null
            : new FinalPasteBinding(
                protocolVersion,
                requestId,
                intentId,
                actionPlanId,
                artifactId,
                planFingerprint,
                bodySha256,
                bodyUtf8Bytes.Value,
                parsedDestination,
                attachmentManifestSha256,
                attachmentCountValue);
    }

    /// <summary>
    /// Returns null for any unknown or missing version, which makes every Decode method return
    /// null. The Version2 set is rebuilt on each call.
    /// </summary>
    private static HashSet<string>? BindingKeys(JsonElement value)
    {
        return String(value, "protocol_version") switch
        {
            Version => BaseBindingKeys,
            Version2 => BaseBindingKeys.Union(V2BindingKeys).ToHashSet(StringComparer.Ordinal),
            _ => null
        };
    }

    /// <summary>
    /// Under Version, the message must have no attachments key. Under Version2, it needs an array
    /// whose length equals the binding's count and is at most 5. Each item must have exactly six
    /// keys, an allowed MIME type with a matching extension, a lowercase digest, at most 80000
    /// bytes and a drive-letter path.
    /// </summary>
    private static bool TryAttachments(
        JsonElement value,
        FinalPasteBinding binding,
        out ImmutableArray<FinalPasteLocalAttachment> attachments)
    {
        // If this returns false, attachments stays empty.
        attachments = ImmutableArray<FinalPasteLocalAttachment>.Empty;
        if (binding.ProtocolVersion == Version)
        {
            return !value.TryGetProperty("attachments", out _);
        }

        if (
            !value.TryGetProperty("attachments", out var array) ||
            array.ValueKind != JsonValueKind.Array ||
            array.GetArrayLength() != binding.AttachmentCount ||
            array.GetArrayLength() > 5
        )
        {
            return false;
        }

        var values = ImmutableArray.CreateBuilder<FinalPasteLocalAttachment>();
        var artifactIds = new HashSet<string>(StringComparer.Ordinal);
        // File names and paths are compared without regard to case, so "A.txt" and "a.TXT" count
        // as duplicates. Artifact ids are compared ordinally.
        var fileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in array.EnumerateArray())
        {
            if (!HasExactKeys(
                    item,
                    [
                        "artifact_id",
                        "file_name",
                        "mime_type",
                        "sha256",
                        "utf8_bytes",
                        "local_path"
                    ]))
            {
                return false;
            }

            var artifactId = BoundedString(String(item, "artifact_id"), 1, 512);
            var fileName = PortableFileName(String(item, "file_name"));
            var mimeType = String(item, "mime_type");
            var sha256 = String(item, "sha256");
            var utf8Bytes = NonNegativeInt(item, "utf8_bytes");
            var localPath = BoundedString(String(item, "local_path"), 1, 4096);
            if (
                artifactId is null ||
                fileName is null ||
                mimeType is not
                    ("application/json" or "text/csv" or "text/markdown" or "text/plain") ||
                !AttachmentFileNameMatchesMimeType(fileName, mimeType) ||
                sha256 is null ||
                !Hex64.IsMatch(sha256) ||
                utf8Bytes is null ||
                utf8Bytes > 80000 ||
                localPath is null ||
                !IsWindowsFullyQualifiedPath(localPath) ||
                !artifactIds.Add(artifactId) ||
                !fileNames.Add(fileName) ||
                !paths.Add(localPath))
            {
                return false;
            }

            values.Add(new FinalPasteLocalAttachment(
                artifactId,
                fileName,
                mimeType,
                sha256,
                utf8Bytes.Value,
                localPath));
        }

        attachments = values.ToImmutable();
        return true;
    }

    /// <summary>
    /// The extension check ignores case, so "notes.MD" is accepted for text/markdown.
    /// </summary>
    private static bool AttachmentFileNameMatchesMimeType(string fileName, string mimeType)
    {
        var suffix = mimeType switch
        {
            "application/json" => ".json",
            "text/csv" => ".csv",
            "text/markdown" => ".md",
            "text/plain" => ".txt",
            _ => null
        };
        return suffix is not null &&
            fileName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts a name of 1 to 120 characters that is not blank, "." or "..", does not end in a dot
    /// or space, and has no control characters, DEL or any of &lt;&gt;:"/\|?*.
    /// </summary>
    internal static string? PortableFileName(string? value)
    {
        var fileName = BoundedString(value, 1, 120);
        if (
            fileName is null ||
            fileName is "." or ".." ||
            fileName.EndsWith('.') ||
            fileName.EndsWith(' ') ||
            fileName.Any(character =>
                character < 0x20 || character == 0x7f || "<>:\"/\\|?*".Contains(character))
        )
        {
            return null;
        }

        // Only the part before the first dot is checked against the device names. For example,
        // "con.txt" gives "con" and is rejected, while "console.txt" gives "console" and is
        // accepted.
        var deviceName = fileName.Split('.', 2)[0];
        var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "con", "prn", "aux", "nul", "com1", "com2", "com3", "com4", "com5", "com6",
            "com7", "com8", "com9", "lpt1", "lpt2", "lpt3", "lpt4", "lpt5", "lpt6",
            "lpt7", "lpt8", "lpt9"
        };
        return reserved.Contains(deviceName) ? null : fileName;
    }

    /// <summary>
    /// Only the drive-letter form such as "C:\" or "C:/" passes. UNC and relative paths fail.
    /// Nothing after the third character is checked here.
    /// </summary>
    private static bool IsWindowsFullyQualifiedPath(string value)
    {
        return value.Length >= 3 &&
            char.IsAsciiLetter(value[0]) &&
            value[1] == ':' &&
            value[2] is '/' or '\\';
    }

    /// <summary>
    /// The platform must be "windows" and the raw JSON text at most 8192 UTF-8 bytes.
    /// unavailable_fields must name exactly those optional fields that are null.
    /// </summary>
    private static FinalPasteWindowsDestination? DecodeDestination(JsonElement value)
    {
        if (!HasExactKeys(
                value,
                ["platform", "process_id", "display_label", "recipient_label", "context_fingerprint", "unavailable_fields", "app", "window", "control"])
            || String(value, "platform") != "windows"
            || Encoding.UTF8.GetByteCount(value.GetRawText()) > 8192)
        {
            return null;
        }

        var processId = PositiveInt(value, "process_id");
        var displayLabel = BoundedString(String(value, "display_label"), 1, 256);
        var recipientLabel = NullableBoundedString(value, "recipient_label", 256, out var recipientValid);
        var contextFingerprint = NullableString(value, "context_fingerprint", out var contextValid);
        // && binds tighter than ||, so the context fingerprint is tested against Hex64 only when
        // it is non-null.
        if (
            processId is null ||
            displayLabel is null ||
            !recipientValid ||
            !contextValid ||
            contextFingerprint is not null &&
                !Hex64.IsMatch(contextFingerprint) ||
            !StringArray(value, "unavailable_fields", out var unavailable) ||
            unavailable.Length > 8 ||
            unavailable.Any(item => item.Length > 64) ||
            unavailable.Distinct(StringComparer.Ordinal).Count() != unavailable.Length ||
            !value.TryGetProperty("app", out var app) ||
            !value.TryGetProperty("window", out var window) ||
            !value.TryGetProperty("control", out var control) ||
            !HasExactKeys(app, ["executable", "app_user_model_id"]) ||
            !HasExactKeys(window, ["hwnd"]) ||
            !HasExactKeys(control, ["fingerprint", "control_type"])
        )
        {
            return null;
        }

        var executable = BoundedString(String(app, "executable"), 1, 512);
        var appModel = NullableBoundedString(app, "app_user_model_id", 512, out var appModelValid);
        var hwnd = BoundedString(String(window, "hwnd"), 1, 128);
        var fingerprint = BoundedString(String(control, "fingerprint"), 1, 1024);
        var controlType = BoundedString(String(control, "control_type"), 1, 128);
        // Each allowed name must match whether its field is null. For example, a null
        // recipient_label requires "recipient_label" in the list, and listing it while giving a
        // label is rejected.
        var allowedUnavailable = new HashSet<string>(StringComparer.Ordinal)
        {
            "recipient_label",
            "context_fingerprint",
            "app.app_user_model_id"
        };
        if (
            executable is null ||
            !appModelValid ||
            hwnd is null ||
            !Hwnd.IsMatch(hwnd) ||
            fingerprint is null ||
            controlType is null ||
            unavailable.Any(item => !allowedUnavailable.Contains(item)) ||
            unavailable.Contains("recipient_label") != (recipientLabel is null) ||
            unavailable.Contains("context_fingerprint") != (contextFingerprint is null) ||
            unavailable.Contains("app.app_user_model_id") != (appModel is null)
        )
        {
            return null;
        }

        return new FinalPasteWindowsDestination(
            processId.Value,
            displayLabel,
            recipientLabel,
            contextFingerprint,
            unavailable,
            new FinalPasteWindowsApp(executable, appModel),
            new FinalPasteWindowsWindow(hwnd),
            new FinalPasteWindowsControl(fingerprint, controlType));
    }

    /// <summary>
    /// Non-objects return false. Repeated property names in the JSON fail the Distinct count.
    /// Duplicates in the keys argument collapse into the set, so only the distinct names are
    /// required.
    /// </summary>
    internal static bool HasExactKeys(JsonElement value, IEnumerable<string> keys)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var expected = keys.ToHashSet(StringComparer.Ordinal);
        var actual = value.EnumerateObject().Select(property => property.Name).ToList();
        return actual.Count == expected.Count &&
            actual.Distinct(StringComparer.Ordinal).Count() == actual.Count &&
            actual.All(expected.Contains);
    }

    /// <summary>
    /// A value of any other kind is treated the same as a missing key and yields null.
    /// </summary>
    private static string? String(JsonElement value, string key)
    {
        return value.TryGetProperty(key, out var property) &&
            property.ValueKind == JsonValueKind.String
                ? property.GetString()
                : null;
    }

    /// <summary>
    /// valid is false when the key is missing, has another kind, or is a blank string. A JSON null
    /// gives valid true with a null result.
    /// </summary>
    private static string? NullableString(JsonElement value, string key, out bool valid)
    {
        valid = value.TryGetProperty(key, out var property) &&
            property.ValueKind is JsonValueKind.String or JsonValueKind.Null;
        if (!valid || property.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        var item = property.GetString();
        if (string.IsNullOrWhiteSpace(item))
        {
            valid = false;
        }

        return valid ? item : null;
    }

    private static string? NonEmpty(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Lengths are counted in UTF-16 code units, and blank strings are rejected even when their
    /// length is within range.
    /// </summary>
    private static string? BoundedString(string? value, int min, int max)
    {
        return value is null || string.IsNullOrWhiteSpace(value) || value.Length < min || value.Length > max
            ? null
            : value;
    }

    private static string? NullableBoundedString(
        JsonElement value,
        string key,
        int max,
        out bool valid)
    {
        var item = NullableString(value, key, out valid);
        if (valid && item is not null && item.Length > max)
        {
            valid = false;
        }

        return valid ? item : null;
    }

    /// <summary>
    /// TryGetInt32 fails for fractional or out-of-range numbers. For example, 1.5 or 3000000000
    /// gives null, as does 0.
    /// </summary>
    internal static int? PositiveInt(JsonElement value, string key)
    {
        return value.TryGetProperty(key, out var property) &&
            property.ValueKind == JsonValueKind.Number &&
            property.TryGetInt32(out var result) &&
            result > 0
                ? result
                : null;
    }

    /// <summary>
    /// Same as PositiveInt, except that 0 is accepted.
    /// </summary>
    internal static int? NonNegativeInt(JsonElement value, string key)
    {
        return value.TryGetProperty(key, out var property) &&
            property.ValueKind == JsonValueKind.Number &&
            property.TryGetInt32(out var result) &&
            result >= 0
                ? result
                : null;
    }

    /// <summary>
    /// One non-string or blank element fails the whole array. An empty array succeeds with an empty
    /// result.
    /// </summary>
    private static bool StringArray(JsonElement value, string key, out string[] result)
    {
        result = [];
        if (!value.TryGetProperty(key, out var array) || array.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        var values = new List<string>();
        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(item.GetString()))
            {
                return false;
            }

            values.Add(item.GetString()!);
        }

        result = values.ToArray();
        return true;
    }

    /// <summary>
    /// The anchor must be an object with exactly the keys x and y, both numbers that parse to
    /// finite doubles. On failure, the point is left as (0, 0).
    /// </summary>
    private static bool TryPoint(JsonElement value, string key, out NativePoint point)
    {
        point = new NativePoint(0, 0);
        if (
            !value.TryGetProperty(key, out var item) ||
            !HasExactKeys(item, ["x", "y"]) ||
            item.GetProperty("x").ValueKind != JsonValueKind.Number ||
            item.GetProperty("y").ValueKind != JsonValueKind.Number ||
            !item.GetProperty("x").TryGetDouble(out var x) ||
            !item.GetProperty("y").TryGetDouble(out var y) ||
            !double.IsFinite(x) ||
            !double.IsFinite(y)
        )
        {
            return false;
        }

        point = new NativePoint(x, y);
        return true;
    }

    /// <summary>
    /// The regex fixes the shape, the exact parse rejects impossible values such as month 13, and
    /// the round trip through FormatTimestamp checks that the input was already in canonical form.
    /// </summary>
    internal static bool TryTimestamp(string? value, out DateTimeOffset result)
    {
        result = default;
        return value is not null &&
            CanonicalTimestamp.IsMatch(value) &&
            DateTimeOffset.TryParseExact(
                value,
                "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out result) &&
            FormatTimestamp(result) == value;
    }

    /// <summary>
    /// Each high surrogate must be followed directly by a low surrogate, which the index++ then
    /// skips. A low surrogate found on its own fails.
    /// </summary>
    private static bool HasOnlyUnicodeScalars(string value)
    {
        for (var index = 0; index < value.Length; index++)
        {
            var item = value[index];
            if (char.IsHighSurrogate(item))
            {
                if (
                    index + 1 >= value.Length ||
                    !char.IsLowSurrogate(value[index + 1])
                )
                {
                    return false;
                }

                index++;
            }
            else if (char.IsLowSurrogate(item))
            {
                return false;
            }
        }

        return true;
    }
}
