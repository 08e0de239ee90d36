/*
 * Declares three immutable positional records with value equality, describing manifest entries,
 * per-path changes and a claim whose identifiers and timestamps are strings.
 */
namespace MelsaTra;

internal sealed record DoATaskWorkspaceNativeManifestEntry(
    string portable_path,
    string kind,
    string sha256,
    long byte_size,
    bool owner_executable);

/// <summary>
/// Only the before hash and before size are nullable, so a change can be built without a prior
/// state, while the after state is always required.
/// </summary>
internal sealed record DoATaskWorkspaceNativeChange(
    string portable_path,
    string relative_path_sha256,
    string kind,
    string? before_sha256,
    string after_sha256,
    long? before_bytes,
    long? after_bytes);

internal sealed record DoATaskWorkspaceNativeClaim(
    string version,
    string status,
    string apply_attempt_id,
    string staging_id,
    string change_set_id,
    string execution_id,
    string desktop_instance_id,
    string engine_id,
    string platform,
    string source_root_handle_sha256,
    string staging_root_handle_sha256,
    int change_count,
    string apply_approval_fingerprint,
    string local_nonce_sha256,
    string claimed_at,
    string perform_by);
