/*
 * Defines the data shapes of a workspace apply journal: a payload of identifiers, root paths,
 * snapshot and handle hashes, a change count and per-path operations, wrapped in an envelope
 * beside an HMAC-SHA256 string, plus an exception for journal failures.
 */
namespace MelsaTra;

internal sealed class DoATaskWorkspaceApplyJournalException : Exception
{
    /// <summary>
    /// The message is the fixed prefix plus the reason, so reason "x" gives
    /// "do_a_task_workspace_apply_journal_x".
    /// </summary>
    public DoATaskWorkspaceApplyJournalException(string reason) : base("do_a_task_workspace_apply_journal_" + reason)
    {
    }
}

internal sealed record DoATaskWorkspaceApplyJournalOperation(
    string kind,
    string portable_path,
    string backup_portable_path,
    DoATaskWorkspaceNativeManifestEntry before,
    DoATaskWorkspaceNativeManifestEntry after,
    uint? directory_volume = null,
    ulong? directory_file_index = null);

internal sealed record DoATaskWorkspaceApplyJournalPayload(
    string journal_version,
    string phase,
    string platform,
    string apply_attempt_id,
    string staging_id,
    string change_set_id,
    string execution_id,
    string source_root_handle_sha256,
    string staging_root_handle_sha256,
    string local_nonce_sha256,
    int change_count,
    string source_root_path,
    string staging_root_path,
    string source_snapshot_sha256,
    string staged_snapshot_sha256,
    string started_at,
    DoATaskWorkspaceApplyJournalOperation[] operations);

internal sealed record DoATaskWorkspaceApplyJournalEnvelope(DoATaskWorkspaceApplyJournalPayload payload, string hmac_sha256);
