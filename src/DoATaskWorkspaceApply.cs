/*
 * Declares the exceptions and records used while applying changes to a task workspace. There are
 * exceptions for a broker failure, for an outcome made unknown by a native error, and for an
 * injected crash. A fault setting says when a crash should be simulated, and the applied-operation
 * records capture each change with its backup path and volume and file-index identity or manifest
 * entries.
 */
namespace MelsaTra;

internal sealed class DoATaskWorkspaceApplyBrokerException : Exception
{
    /// <summary>
    /// The reason is appended to a fixed prefix, so "timeout" gives
    /// "do_a_task_workspace_apply_broker_timeout".
    /// </summary>
    public DoATaskWorkspaceApplyBrokerException(string reason) : base($"do_a_task_workspace_apply_broker_{reason}") { }
}

internal sealed class DoATaskWorkspaceEffectUncertainException : Exception
{
    public DoATaskWorkspaceEffectUncertainException(int nativeError) : base($"do_a_task_workspace_apply_effect_uncertain_{nativeError}") { }
}

internal sealed class DoATaskWorkspaceSimulatedCrashException : Exception
{
    public DoATaskWorkspaceSimulatedCrashException() : base("do_a_task_workspace_apply_simulated_crash") { }
}

internal sealed record DoATaskWorkspaceApplyFaults(int? CrashAfterAppliedFileCount, bool CrashAfterJournalApplied)
{
    /// <summary>
    /// A null file count and false flag mean no simulated crash is requested at either point.
    /// </summary>
    internal static readonly DoATaskWorkspaceApplyFaults None = new(null, false);
}

internal sealed record DoATaskWorkspaceRoot(string Path, uint Volume, ulong FileIndex);

internal abstract record DoATaskWorkspaceAppliedOperation;

internal sealed record DoATaskCreatedDirectory(string Path) : DoATaskWorkspaceAppliedOperation;

internal sealed record DoATaskRemovedDirectory(
    string Path,
    string Backup,
    uint Volume,
    ulong FileIndex) : DoATaskWorkspaceAppliedOperation;

internal sealed record DoATaskAddedFile(
    string Path,
    DoATaskWorkspaceNativeManifestEntry Expected) : DoATaskWorkspaceAppliedOperation;

/// <summary>
/// Keeps the manifest entries from before and after the change together with the backup copy's
/// path.
/// </summary>
internal sealed record DoATaskModifiedFile(
    string Path,
    string Backup,
    DoATaskWorkspaceNativeManifestEntry Before,
    DoATaskWorkspaceNativeManifestEntry After) : DoATaskWorkspaceAppliedOperation;
