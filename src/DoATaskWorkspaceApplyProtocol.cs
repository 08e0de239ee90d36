using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelsaTra;

/// <summary>
/// Wire format of the workspace-apply one-shot: one command line in, an apply_started line and a
/// receipt line out. Every refusal is DoATaskWorkspaceApplyProtocolException("invalid"), so the
/// one-shot exits 2 without saying which rule failed.
/// </summary>
internal static class DoATaskWorkspaceApplyProtocol
{
    internal const string WireVersion = "welravik.do-a-task-workspace-native-wire/v1";
    internal const string ApplyVersion = "welravik.do-a-task-workspace-native-apply/v1";

    /// <summary>
    /// The records' snake_case names are the keys, so no naming policy; every constructor
    /// parameter is required and unknown keys are refused, which gives each object an exact key
    /// set. Escaping is the journal's, so both write the same text for the same strings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNamingPolicy = null,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        WriteIndented = false,
    };

    internal static DoATaskWorkspaceNativeCommand Decode(ReadOnlySpan<byte> line)
    {
        DoATaskWorkspaceNativeCommand? command;
        bool valid;
        try
        {
            command = JsonSerializer.Deserialize<DoATaskWorkspaceNativeCommand>(line, JsonOptions);
            valid = command is not null && Valid(command);
        }
        catch
        {
            // Malformed JSON, a wrong type, a missing or unknown key, a bad path and a nonce that
            // is not valid UTF-16 all land here, as the same refusal.
            throw Invalid();
        }
        return valid ? command! : throw Invalid();
    }

    /// <summary>
    /// Dates are only checked for form, never against now: recovery runs after expiry, and the
    /// broker checks perform_by itself before the first mutation.
    /// </summary>
    private static bool Valid(DoATaskWorkspaceNativeCommand command)
    {
        var authority = command.authority;
        var claim = command.claim;
        if (authority is null || claim is null
            || command.changes is null || command.changes.Any(change => change is null)
            || command.baseline_manifest is null || command.baseline_manifest.Any(entry => entry is null)
            || command.staged_manifest is null || command.staged_manifest.Any(entry => entry is null))
        {
            return false;
        }
        var baseline = UniquePaths(command.baseline_manifest.Select(entry => entry.portable_path));
        var staged = UniquePaths(command.staged_manifest.Select(entry => entry.portable_path));
        return command.wire_version == WireVersion
            && command.version == ApplyVersion
            && command.platform == "windows"
            && claim.platform == command.platform
            && !string.IsNullOrEmpty(authority.version)
            && !string.IsNullOrEmpty(claim.version)
            && !string.IsNullOrEmpty(claim.status)
            && Same(claim.apply_attempt_id, authority.apply_attempt_id)
            && Same(claim.staging_id, authority.staging_id)
            && Same(claim.change_set_id, authority.change_set_id)
            && Same(claim.execution_id, authority.execution_id)
            && Same(claim.source_root_handle_sha256, authority.source_root_handle_sha256)
            && Same(claim.staging_root_handle_sha256, authority.staging_root_handle_sha256)
            && Same(claim.apply_approval_fingerprint, authority.apply_approval_fingerprint)
            && claim.change_count == authority.change_count
            && authority.change_count == command.changes.Length
            // The nonce is the journal's HMAC key; the claim carries only its hash.
            && command.local_nonce is not null
            && claim.local_nonce_sha256 == FinalPasteProtocol.Sha256Hex(command.local_nonce)
            && FinalPasteProtocol.TryTimestamp(claim.claimed_at, out _)
            && FinalPasteProtocol.TryTimestamp(claim.perform_by, out _)
            && FinalPasteProtocol.TryTimestamp(authority.expires_at, out _)
            && baseline is not null
            && staged is not null
            && UniquePaths(command.changes.Select(change => change.portable_path)) is not null
            // The broker looks each change up in these manifests by kind.
            && command.changes.All(change => change.kind switch
            {
                "added" => !baseline.Contains(change.portable_path) && staged.Contains(change.portable_path),
                "modified" => baseline.Contains(change.portable_path) && staged.Contains(change.portable_path),
                "deleted" => baseline.Contains(change.portable_path) && !staged.Contains(change.portable_path),
                _ => false,
            });
    }

    private static bool Same(string? claimed, string? authorised) =>
        !string.IsNullOrEmpty(authorised) && claimed == authorised;

    /// <summary>
    /// Null when a path repeats; a path that is not portable throws.
    /// </summary>
    private static HashSet<string>? UniquePaths(IEnumerable<string> paths)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var path in paths)
        {
            ValidatePortablePath(path);
            if (!seen.Add(path)) return null;
        }
        return seen;
    }

    /// <summary>
    /// The "\n" is the framing: the caller writes the text as is, so no "\r" may come in.
    /// </summary>
    internal static string EncodeStart(DoATaskWorkspaceNativeApplyStart start) =>
        JsonSerializer.Serialize(start, JsonOptions) + "\n";

    internal static string EncodeReceipt(DoATaskWorkspaceNativeReceipt receipt) =>
        JsonSerializer.Serialize(receipt, JsonOptions) + "\n";

    internal static string Timestamp() => Timestamp(DateTimeOffset.UtcNow);

    internal static string Timestamp(DateTimeOffset value) => FinalPasteProtocol.FormatTimestamp(value);

    internal static DateTimeOffset ParseDate(string value) =>
        FinalPasteProtocol.TryTimestamp(value, out var result) ? result : throw Invalid();

    /// <summary>
    /// Each '/'-separated segment must be a portable file name by the final-paste rules, so a
    /// leading, trailing or doubled '/' (an empty segment), "." and "..", '\' and ':' (drive or
    /// stream) are all refused; dot-prefixed names such as the broker's own artifacts pass. Form C
    /// keeps one spelling per name, as the broker's scan normalises to it.
    /// </summary>
    internal static void ValidatePortablePath(string path)
    {
        bool normal;
        try
        {
            normal = path is not null && path.IsNormalized(NormalizationForm.FormC);
        }
        catch (ArgumentException)
        {
            normal = false;
        }
        if (!normal || path!.Split('/').Any(segment => FinalPasteProtocol.PortableFileName(segment) is null))
        {
            throw Invalid();
        }
    }

    private static DoATaskWorkspaceApplyProtocolException Invalid() => new("invalid");
}
