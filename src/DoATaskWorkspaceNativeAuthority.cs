/*
 * Defines the apply-protocol exception, whose message joins a fixed prefix and a reason, and the
 * authority record whose identifiers and counts the apply journal matches.
 */
namespace MelsaTra;

internal sealed class DoATaskWorkspaceApplyProtocolException(string reason)
    : Exception("do_a_task_workspace_apply_protocol_" + reason);

internal sealed record DoATaskWorkspaceNativeAuthority(
    string version,
    string apply_attempt_id,
    string staging_id,
    string change_set_id,
    string execution_id,
    string source_root_handle_sha256,
    string staging_root_handle_sha256,
    int change_count,
    string apply_approval_fingerprint,
    string expires_at
);
