/*
 * Holds a deleted file's path, backup and earlier manifest entry as an applied operation.
 */
namespace MelsaTra;

internal sealed record DoATaskDeletedFile(string Path, string Backup, DoATaskWorkspaceNativeManifestEntry Before)
    : DoATaskWorkspaceAppliedOperation;
