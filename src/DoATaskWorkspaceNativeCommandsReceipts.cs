/*
 * Declares immutable records for a native workspace apply: the command with source and staging
 * roots, snapshot hashes, changes and manifests; a start notice; and a final receipt with counts,
 * match flags and status.
 */
namespace MelsaTra;

/// <summary>
/// Input for one apply, pairing the source root with a source snapshot hash and baseline manifest,
/// and the staging root with a staged snapshot hash and staged manifest.
/// </summary>
internal sealed record DoATaskWorkspaceNativeCommand(
    string wire_version,
    string version,
    string platform,
    DoATaskWorkspaceNativeAuthority authority,
    DoATaskWorkspaceNativeClaim claim,
    string local_nonce,
    string source_root_path,
    string staging_root_path,
    string source_snapshot_sha256,
    string staged_snapshot_sha256,
    DoATaskWorkspaceNativeChange[] changes,
    DoATaskWorkspaceNativeManifestEntry[] baseline_manifest,
    DoATaskWorkspaceNativeManifestEntry[] staged_manifest
);

/// <summary>
/// Printed once, just before the first change to the workspace, so the host knows the apply has
/// begun even if the receipt never comes.
/// </summary>
internal sealed record DoATaskWorkspaceNativeApplyStart(
    string wire_version,
    string type,
    string version,
    string apply_attempt_id,
    string staging_id,
    string change_set_id,
    string execution_id,
    string local_nonce_sha256,
    string started_at
);

/// <summary>
/// Result of one apply; its four ids repeat those in the start notice, so a host can pair both
/// records, and failure_reason is the only nullable field.
/// </summary>
internal sealed record DoATaskWorkspaceNativeReceipt(
    string version,
    string apply_attempt_id,
    string staging_id,
    string change_set_id,
    string execution_id,
    string source_root_handle_sha256,
    int change_count,
    int applied_change_count,
    int reverted_change_count,
    bool source_matched_approved_baseline,
    bool stage_matched_reviewed_change_set,
    string final_readback_state,
    bool reconciliation_required,
    string? failure_reason,
    string status,
    string started_at,
    string completed_at
);
