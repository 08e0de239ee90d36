/*
 * Applies a reviewed set of file changes from a staging tree onto a source tree on Windows, and
 * journals each mutation before it happens so that an interrupted run can later be finished or
 * undone. Apply resolves both roots to final paths with their volume serial and file index. It
 * copies each staged file into a write-through temporary beside its target, then moves it in or
 * swaps it with ReplaceFile, keeping backups of modified files, deleted files and removed
 * directories. After the last change it rescans both trees against the staged manifest, marks the
 * journal applied, deletes the backups and removes the journal. If a step fails it undoes its
 * in-memory operation list in reverse and returns a receipt that describes the state it reached.
 * Recover works only from the journal and what is on disk: it either clears leftover artifacts
 * when the tree already matches a manifest, or undoes the journaled operations from last to first.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;
using static MelsaTra.DoATaskWorkspaceNativeMethods;

namespace MelsaTra;

/// <summary>
/// Holds no state between calls: everything for one run lives in the locals of Apply or Recover and
/// in the journal on disk.
/// </summary>
internal static class DoATaskWorkspaceApplyBroker {
    /// <summary>
    /// 256 KiB, used both as the read buffer while hashing and copying and as the buffer size of
    /// the temporary file stream.
    /// </summary>
    private const int ChunkBytes = 262_144;
    /// <summary>
    /// Win32 CreateFile access, share and creation values. Metadata access opens a handle that can
    /// read attributes and identity without reading data. Share-all does not block other openers.
    /// Open-existing never creates anything.
    /// </summary>
    private const uint NativeMetadataAccess = 0x00000080;
    private const uint NativeFileRead = 0x80000000;
    private const uint NativeFileShareAll = 7;
    private const uint NativeOpenExisting = 3;
    /// <summary>
    /// Open-reparse-point makes the handle refer to a link itself rather than its target, so the
    /// attribute checks below can see and refuse it.
    /// </summary>
    private const uint NativeFileFlagOpenReparsePoint = 0x00200000;
    /// <summary>
    /// Backup semantics is required for CreateFile to return a handle to a directory.
    /// </summary>
    private const uint NativeFileFlagBackupSemantics = 0x02000000;
    private const uint NativeFileFlagSequentialScan = 0x08000000;
    /// <summary>
    /// Write-through makes MoveFileEx return only after the move is flushed. With no
    /// replace-existing flag, a move onto an existing name fails.
    /// </summary>
    private const uint NativeMoveFileWriteThrough = 8;

    /// <summary>
    /// Returns a receipt with status applied, reverted, conflict or uncertain, or throws when the
    /// outcome cannot be proven from disk. onBegin receives the start timestamp when the clock's
    /// first-mutation callback runs, right after the journal is created. faults only injects
    /// simulated crashes.
    /// </summary>
    internal static DoATaskWorkspaceNativeReceipt Apply(
        DoATaskWorkspaceNativeCommand command,
        Action<string>? onBegin = null,
        DoATaskWorkspaceApplyFaults? faults = null
    ) {
        // Defaulting to None lets the crash checks below compare fault fields without null tests.
        faults ??= DoATaskWorkspaceApplyFaults.None;
        var began = DoATaskWorkspaceApplyProtocol.Timestamp();
        // Refuses to start at or after the claim's perform-by time. The mutation clock is given
        // the same deadline and checks it again before each mutation.
        var deadline = DoATaskWorkspaceApplyProtocol.ParseDate(command.claim.perform_by);
        if (DoATaskWorkspaceApplyProtocol.ParseDate(began) >= deadline) {
            throw new DoATaskWorkspaceApplyBrokerException("approval_expired");
        }
        // Both roots are replaced by their resolved final paths plus volume and file index. Every
        // later path is built from these, not from the command's strings.
        var source = ResolveRoot(command.source_root_path);
        var stage = ResolveRoot(command.staging_root_path);
        // The roots must be distinct directories and neither may contain the other. Matching
        // volume serial and file index catches one directory reached by two names, and IsWithin
        // catches nesting. For example, C:\w with C:\w\stage fails the nesting test.
        if (source.Volume == stage.Volume && source.FileIndex == stage.FileIndex
            || IsWithin(source.Path, stage.Path) || IsWithin(stage.Path, source.Path)) {
            throw new DoATaskWorkspaceApplyBrokerException("boundary_invalid");
        }
        // ToDictionary throws on a repeated portable path, so a manifest with duplicates fails
        // before any mutation.
        var baseline = command.baseline_manifest.ToDictionary(entry => entry.portable_path, StringComparer.Ordinal);
        var staged = command.staged_manifest.ToDictionary(entry => entry.portable_path, StringComparer.Ordinal);
        // The journal stays null until the clock's callback creates it. A run that fails before
        // its first mutation therefore leaves no journal behind.
        DoATaskWorkspaceApplyJournal? journal = null;
        var clock = new DoATaskWorkspaceMutationClock(deadline, timestamp => {
            journal = DoATaskWorkspaceApplyJournal.Create(command, source.Path, stage.Path, timestamp);
            onBegin?.Invoke(timestamp);
        });
        // Every mutation is routed through here: the clock check runs first, then the journal
        // append, and only after that the caller's file system change. The journal thus lists a
        // mutation before it can exist on disk, and a missing journal becomes recovery_required.
        void Record(DoATaskWorkspaceApplyJournalOperation operation) {
            clock.BeforeMutation();
            (journal ?? throw new DoATaskWorkspaceApplyBrokerException("recovery_required")).Append(operation);
        }
        // Completed effects in the order they happened, used for rollback and for deleting
        // backups. appliedFileCount counts file changes only, never created or removed
        // directories.
        var operations = new List<DoATaskWorkspaceAppliedOperation>();
        var appliedFileCount = 0;
        try {
            for (var index = 0; index < command.changes.Length; index++) {
                var change = command.changes[index];
                // Both roots are re-resolved before every change, so a root replaced by another
                // directory mid-run fails as boundary_invalid.
                VerifyRoot(source);
                VerifyRoot(stage);
                var target = Absolute(source, change.portable_path);
                var replacement = Absolute(stage, change.portable_path);
                switch (change.kind) {
                    // Added file: the target must be absent, and missing parents are created from
                    // staged directory entries. The staged bytes are copied to a temporary in the
                    // target's own directory and then renamed into place without overwriting.
                    case "added": {
                        // The indexer throws KeyNotFoundException when the staged manifest has no
                        // entry for this path.
                        var manifest = staged[change.portable_path];
                        EnsureAbsent(target);
                        EnsureParentDirectories(source, change.portable_path, staged, Record, operations);
                        var temporary = CopyStagedFile(replacement, stage, source, Path.GetDirectoryName(target)!, manifest, Token(command, index, "new"), Record);
                        try {
                            // The added entry is journaled before the move. If either the journal
                            // append or the move fails, the temporary is deleted and the error
                            // propagates.
                            Record(new("added", change.portable_path, null, null, manifest));
                            MoveExclusive(temporary, target);
                        } catch {
                            TryDeleteKnownFile(temporary);
                            throw;
                        }
                        // The file is recorded as an operation before it is verified, so a
                        // verification failure below still lets rollback remove it.
                        operations.Add(new DoATaskAddedFile(target, manifest));
                        appliedFileCount++;
                        // Fault injection: a value of 2 throws right after the second file change
                        // lands and before that file is verified. The journal and the partial tree
                        // are left as they are, for Recover.
                        if (faults.CrashAfterAppliedFileCount == appliedFileCount) {
                            throw new DoATaskWorkspaceSimulatedCrashException();
                        }
                        // Checks the final file by both path and content against the staged entry.
                        // A difference raises source_changed and leads to rollback.
                        VerifyFile(target, source, manifest);
                        break;
                    }
                    case "modified": {
                        // Modified file: the current target must exactly match the baseline entry
                        // before anything is copied or swapped.
                        var before = baseline[change.portable_path];
                        var after = staged[change.portable_path];
                        VerifyFile(target, source, before);
                        var temporary = CopyStagedFile(replacement, stage, source, Path.GetDirectoryName(target)!, after, Token(command, index, "swap"), Record);
                        // The backup is placed directly under the source root with a dot-prefixed
                        // token name, not beside the target.
                        var backup = source.Path + "\\." + Token(command, index, "modified");
                        try {
                            EnsureAbsent(backup);
                            // The journal entry keeps both before and after entries so that
                            // Recover can tell on which side of the swap a crash left the file.
                            Record(new("modified", change.portable_path, Portable(source, backup), before, after));
                        } catch {
                            TryDeleteKnownFile(temporary);
                            throw;
                        }
                        // ReplaceFile moves the temporary onto the target and the old target to
                        // the backup name. On failure it throws EffectUncertainException, which
                        // the outer catch rethrows without attempting rollback.
                        Replace(target, temporary, backup);
                        operations.Add(new DoATaskModifiedFile(target, backup, before, after));
                        appliedFileCount++;
                        if (faults.CrashAfterAppliedFileCount == appliedFileCount) {
                            throw new DoATaskWorkspaceSimulatedCrashException();
                        }
                        // The backup has a different portable path from its baseline entry, so
                        // only its content is compared.
                        VerifyTransactionFile(backup, source, before);
                        VerifyFile(target, source, after);
                        break;
                    }
                    // Deleted file: the target is moved to a backup name instead of being deleted,
                    // so rollback can move it back byte for byte.
                    case "deleted": {
                        var before = baseline[change.portable_path];
                        VerifyFile(target, source, before);
                        var backup = source.Path + "\\." + Token(command, index, "deleted");
                        EnsureAbsent(backup);
                        Record(new("deleted", change.portable_path, Portable(source, backup), before, null));
                        MoveExclusive(target, backup);
                        operations.Add(new DoATaskDeletedFile(target, backup, before));
                        appliedFileCount++;
                        if (faults.CrashAfterAppliedFileCount == appliedFileCount) {
                            throw new DoATaskWorkspaceSimulatedCrashException();
                        }
                        VerifyTransactionFile(backup, source, before);
                        break;
                    }
                    // Any change kind other than added, modified or deleted rejects the whole
                    // command.
                    default:
                        throw new DoATaskWorkspaceApplyBrokerException("boundary_invalid");
                }
            }
            // Directories present in the baseline but absent from the staged manifest are moved
            // aside only after all file changes, since their files must already be gone.
            RemoveObsoleteDirectories(source, baseline, staged, Record, operations);
            // Backups live inside the source root, so their portable paths are excluded from the
            // scan. Without this they would show as extra entries. Added files and created
            // directories map to null and are dropped.
            var sourceFilter = operations
                .Select(operation => operation switch {
                    DoATaskModifiedFile value => Portable(source, value.Backup),
                    DoATaskDeletedFile value => Portable(source, value.Backup),
                    DoATaskRemovedDirectory value => Portable(source, value.Backup),
                    _ => null,
                })
                .Where(value => value is not null)
                .Cast<string>()
                .ToHashSet(StringComparer.Ordinal);
            // The source must equal the staged manifest exactly, which proves the changes landed
            // and nothing else moved. The stage must also still equal it, which proves the copied
            // content was the reviewed content.
            var observedSource = Scan(source, sourceFilter);
            var observedStage = Scan(stage);
            if (!ManifestEquals(observedSource, staged)) {
                throw new DoATaskWorkspaceApplyBrokerException("source_changed");
            }
            if (!ManifestEquals(observedStage, staged)) {
                throw new DoATaskWorkspaceApplyBrokerException("stage_changed");
            }
            // From this point the journal says applied. Any failure other than a simulated crash
            // becomes recovery_required instead of a rollback, because Recover with an applied
            // phase can finish the cleanup.
            try {
                (journal ?? throw new DoATaskWorkspaceApplyBrokerException("recovery_required")).MarkApplied();
                if (faults.CrashAfterJournalApplied) {
                    throw new DoATaskWorkspaceSimulatedCrashException();
                }
                // Backups are deleted only after the journal records success, so a crash here
                // leaves an applied journal whose artifacts Recover can remove.
                CleanupBackups(operations, source);
                // This rescan has no filter, so any backup still present would appear as an extra
                // entry and fail the comparison.
                var finalSource = Scan(source);
                if (!ManifestEquals(finalSource, staged)) {
                    throw new DoATaskWorkspaceApplyBrokerException("source_changed");
                }
                journal!.Remove();
            } catch (DoATaskWorkspaceSimulatedCrashException) {
                throw;
            } catch {
                throw new DoATaskWorkspaceApplyBrokerException("recovery_required");
            }
            // The start time falls back to began when no mutation ever started the clock, for
            // example with an empty change list.
            return Receipt(command, "applied", null, command.authority.change_count, 0, "reviewed_change_set", false, clock.StartedAt ?? began);
        } catch (Exception error) {
            if (error is DoATaskWorkspaceSimulatedCrashException) {
                throw;
            }
            if (error is DoATaskWorkspaceEffectUncertainException) {
                throw;
            }
            // The match is on message text, so any exception whose message contains this token
            // also passes through.
            if (error.Message.Contains("recovery_required", StringComparison.Ordinal)) {
                throw;
            }
            // Nothing took effect, so the failure is reported as a conflict if exactly one tree
            // has drifted. Any journal created for a temporary that has since been deleted is
            // removed.
            if (operations.Count == 0) {
                var conflict = ConflictReceiptIfProvable(command, source, stage, baseline, staged, clock.StartedAt ?? began, error);
                journal?.Remove();
                return conflict;
            }
            // Undoes operations in reverse order and returns how many file changes were undone
            // before the first failure.
            var reverted = Rollback(operations, source);
            Dictionary<string, DoATaskWorkspaceNativeManifestEntry>? rolledBack = null;
            Dictionary<string, DoATaskWorkspaceNativeManifestEntry>? stageAfterFailure = null;
            // A scan failure leaves null, which never equals a manifest in the checks below.
            try {
                rolledBack = Scan(source);
            } catch { }
            try {
                stageAfterFailure = Scan(stage);
            } catch { }
            // Only directory operations took effect, for example a parent created before the copy
            // failed. After the rollback attempt, the original error is rethrown.
            if (appliedFileCount == 0) {
                throw;
            }
            // A clean revert requires every applied file to be undone, the source to equal the
            // baseline again and the stage to be untouched. Only then is the journal dropped and a
            // reverted receipt returned.
            if (reverted == appliedFileCount && ManifestEquals(rolledBack, baseline) && ManifestEquals(stageAfterFailure, staged)) {
                journal?.Remove();
                return Receipt(command, "reverted", FailureReason(error), appliedFileCount, reverted, "approved_baseline", false, clock.StartedAt ?? began);
            }
            // If the stage itself no longer matches, the state cannot be described reliably and
            // the original error propagates with the journal kept.
            if (!ManifestEquals(stageAfterFailure, staged)) {
                throw;
            }
            // Classifies the source after a partial rollback. For example, with 3 files applied
            // and 1 reverted, a source matching neither manifest gives "different" and
            // reconciliation is flagged.
            var finalState = rolledBack is null
                ? "unavailable"
                : ManifestEquals(rolledBack, baseline)
                    ? "approved_baseline"
                    : ManifestEquals(rolledBack, staged)
                        ? "reviewed_change_set"
                        : "different";
            return Receipt(command, "uncertain", "rollback_failed", appliedFileCount, Math.Min(reverted, appliedFileCount), finalState, true, clock.StartedAt ?? began);
        }
    }

    /// <summary>
    /// Settles an interrupted run from the journal and the disk state, with no deadline check. It
    /// applies the same root boundary checks as Apply and requires the stage to still equal the
    /// staged manifest.
    /// </summary>
    internal static DoATaskWorkspaceNativeReceipt Recover(DoATaskWorkspaceNativeCommand command) {
        var source = ResolveRoot(command.source_root_path);
        var stage = ResolveRoot(command.staging_root_path);
        if (source.Volume == stage.Volume && source.FileIndex == stage.FileIndex
            || IsWithin(source.Path, stage.Path) || IsWithin(stage.Path, source.Path)) {
            throw new DoATaskWorkspaceApplyBrokerException("boundary_invalid");
        }
        var baseline = command.baseline_manifest.ToDictionary(entry => entry.portable_path, StringComparer.Ordinal);
        var staged = command.staged_manifest.ToDictionary(entry => entry.portable_path, StringComparer.Ordinal);
        var observedStage = Scan(stage);
        if (!ManifestEquals(observedStage, staged)) {
            throw new DoATaskWorkspaceApplyBrokerException("stage_changed");
        }
        // A null result means no journal exists for this command.
        var journal = DoATaskWorkspaceApplyJournal.Load(command, source.Path, stage.Path);
        var startedAt = journal?.StartedAt ?? command.claim.claimed_at;
        // Without a journal, either no mutation was journaled or the journal was removed after
        // success. A tree equal to staged is reported applied, one equal to baseline is reported
        // cancelled, and anything else cannot be decided.
        if (journal is null) {
            var observed = Scan(source);
            if (ManifestEquals(observed, staged)) {
                return Receipt(command, "applied", null, command.authority.change_count, 0, "reviewed_change_set", false, startedAt);
            }
            if (ManifestEquals(observed, baseline)) {
                return Receipt(command, "cancelled", "cancelled", 0, 0, "approved_baseline", false, startedAt);
            }
            throw new DoATaskWorkspaceApplyBrokerException("recovery_required");
        }
        // Applied phase: journaled temporaries and backups are hidden from the scan. If the rest
        // matches staged, those artifacts are deleted and the tree is rescanned unfiltered to
        // prove nothing else remains.
        if (journal.Phase == "applied") {
            var observed = Scan(source, RecoveryArtifactPaths(journal.Operations));
            if (ManifestEquals(observed, staged)) {
                CleanupRecoveryArtifacts(journal.Operations, source);
                if (!ManifestEquals(Scan(source), staged)) {
                    throw new DoATaskWorkspaceApplyBrokerException("recovery_required");
                }
                journal.Remove();
                return Receipt(command, "applied", null, command.authority.change_count, 0, "reviewed_change_set", false, startedAt);
            }
            // The tree matches the baseline even though the journal says applied. This is reported
            // as reverted, with every change counted as both applied and reverted.
            if (ManifestEquals(observed, baseline)) {
                CleanupRecoveryArtifacts(journal.Operations, source);
                if (!ManifestEquals(Scan(source), baseline)) {
                    throw new DoATaskWorkspaceApplyBrokerException("recovery_required");
                }
                journal.Remove();
                return Receipt(
                    command,
                    "reverted",
                    "apply_failed",
                    command.authority.change_count,
                    command.authority.change_count,
                    "approved_baseline",
                    false,
                    startedAt);
            }
            throw new DoATaskWorkspaceApplyBrokerException("recovery_required");
        }

        // Any other phase is undone from the journal. The result must equal the baseline, and the
        // stage must be unchanged, before the journal is removed.
        var reverted = RollbackJournalOperations(journal.Operations, source);
        if (!ManifestEquals(Scan(source), baseline) || !ManifestEquals(Scan(stage), staged)) {
            throw new DoATaskWorkspaceApplyBrokerException("recovery_required");
        }
        journal.Remove();
        // Zero means no journaled file change had reached disk, so the run is reported as
        // cancelled rather than reverted.
        if (reverted == 0) {
            return Receipt(command, "cancelled", "cancelled", 0, 0, "approved_baseline", false, startedAt);
        }
        return Receipt(
            command,
            "reverted",
            "apply_failed",
            reverted,
            reverted,
            "approved_baseline",
            false,
            startedAt);
    }

    /// <summary>
    /// Undoes journaled operations from last to first. Each entry was written before its mutation,
    /// so each case first checks which side of the mutation the disk is on. Only added, modified
    /// and deleted entries count toward the returned total, and any state that fits neither side
    /// raises recovery_required.
    /// </summary>
    private static int RollbackJournalOperations(
        IReadOnlyList<DoATaskWorkspaceApplyJournalOperation> operations,
        DoATaskWorkspaceRoot source
    ) {
        var reverted = 0;
        foreach (var operation in operations.Reverse()) {
            // Journal paths must pass portable-path validation before they are joined to the root.
            // An invalid path stops recovery.
            ValidateRecoveryPath(operation.portable_path);
            if (operation.backup_portable_path is not null) {
                ValidateRecoveryPath(operation.backup_portable_path);
            }
            var target = Absolute(source, operation.portable_path);
            var backup = operation.backup_portable_path is null ? null : Absolute(source, operation.backup_portable_path);
            switch (operation.kind) {
                // A leftover temporary is deleted only if it passes the single-link, in-root file
                // checks. A missing one is ignored.
                case "temporary":
                    RemoveRecoveryTemporary(target, source);
                    break;
                // A created directory that is still present must be a real directory inside the
                // root. RemoveDirectory throws if it is not empty.
                case "created_directory":
                    if (!PathExists(target)) {
                        break;
                    }
                    VerifyRecoveryDirectory(target, source, null, null);
                    RemoveDirectory(target);
                    if (PathExists(target)) {
                        RecoveryFailed();
                    }
                    break;
                // An absent target means the move never happened. A present one must match the
                // journaled after entry exactly before Rollback removes it, and Rollback reports
                // failure through its count rather than throwing.
                case "added": {
                    var expected = operation.after ?? RecoveryFailedEntry();
                    if (!PathExists(target)) {
                        break;
                    }
                    VerifyFile(target, source, expected);
                    reverted++;
                    if (Rollback([new DoATaskAddedFile(target, expected)], source) != 1
                        || PathExists(target)) {
                        RecoveryFailed();
                    }
                    break;
                }
                // There are three outcomes. If the target holds the after content and the backup
                // holds the before content, the swap happened and is reversed. If the target holds
                // the before content, the swap never happened and any stray backup is removed.
                // Anything else fails.
                case "modified": {
                    var before = operation.before ?? RecoveryFailedEntry();
                    var after = operation.after ?? RecoveryFailedEntry();
                    if (backup is null) {
                        RecoveryFailed();
                    }
                    if (FileMatches(target, source, after) && FileMatches(backup!, source, before)) {
                        reverted++;
                        if (Rollback([new DoATaskModifiedFile(target, backup!, before, after)], source) != 1
                            || !FileMatches(target, source, before)
                            || PathExists(backup!)) {
                            RecoveryFailed();
                        }
                        break;
                    }
                    if (FileMatches(target, source, before)) {
                        RemoveRecoveryTemporary(backup!, source);
                        break;
                    }
                    RecoveryFailed();
                    break;
                }
                // If the target is absent and the backup holds the before content, the file is
                // moved back. If the target holds the before content and there is no backup, the
                // move never happened. Anything else fails.
                case "deleted": {
                    var before = operation.before ?? RecoveryFailedEntry();
                    if (backup is null) {
                        RecoveryFailed();
                    }
                    if (!PathExists(target) && FileMatches(backup!, source, before)) {
                        reverted++;
                        if (Rollback([new DoATaskDeletedFile(target, backup!, before)], source) != 1
                            || !FileMatches(target, source, before)
                            || PathExists(backup!)) {
                            RecoveryFailed();
                        }
                        break;
                    }
                    if (FileMatches(target, source, before) && !PathExists(backup!)) {
                        break;
                    }
                    RecoveryFailed();
                    break;
                }
                // The directory's identity from the journal is required. If only the backup exists
                // it is checked and moved back; if only the target exists it is checked and left
                // alone. If both or neither exist, recovery fails.
                case "removed_directory":
                    if (backup is null
                        || operation.directory_volume is null
                        || operation.directory_file_index is null) {
                        RecoveryFailed();
                    }
                    if (!PathExists(target) && PathExists(backup!)) {
                        VerifyRecoveryDirectory(backup!, source, operation.directory_volume, operation.directory_file_index);
                        EnsureAbsent(target);
                        MoveExclusive(backup!, target);
                        VerifyRecoveryDirectory(target, source, operation.directory_volume, operation.directory_file_index);
                        if (PathExists(backup!)) {
                            RecoveryFailed();
                        }
                    }
                    else if (PathExists(target) && !PathExists(backup!)) {
                        VerifyRecoveryDirectory(target, source, operation.directory_volume, operation.directory_file_index);
                    }
                    else {
                        RecoveryFailed();
                    }
                    break;
                default:
                    RecoveryFailed();
                    break;
            }
        }
        return reverted;
    }

    /// <summary>
    /// Collects the portable paths to hide from a recovery scan: each journaled temporary and every
    /// backup path, each validated first.
    /// </summary>
    private static HashSet<string> RecoveryArtifactPaths(
        IReadOnlyList<DoATaskWorkspaceApplyJournalOperation> operations
    ) {
        var paths = new HashSet<string>(StringComparer.Ordinal);
        foreach (var operation in operations) {
            ValidateRecoveryPath(operation.portable_path);
            if (operation.kind == "temporary") {
                paths.Add(operation.portable_path);
            }
            if (operation.backup_portable_path is not null) {
                ValidateRecoveryPath(operation.backup_portable_path);
                paths.Add(operation.backup_portable_path);
            }
        }
        return paths;
    }

    /// <summary>
    /// Deletes what a successful run leaves behind, last entry first, after checking each artifact
    /// is what the journal says it is. Missing artifacts are skipped.
    /// </summary>
    private static void CleanupRecoveryArtifacts(
        IReadOnlyList<DoATaskWorkspaceApplyJournalOperation> operations,
        DoATaskWorkspaceRoot source
    ) {
        var backupPaths = operations
            .Select(operation => operation.backup_portable_path)
            .Where(value => value is not null)
            .Cast<string>()
            .ToHashSet(StringComparer.Ordinal);
        foreach (var operation in operations.Reverse()) {
            ValidateRecoveryPath(operation.portable_path);
            if (operation.backup_portable_path is not null) {
                ValidateRecoveryPath(operation.backup_portable_path);
            }
            // A temporary whose path is also recorded as a backup is handled by the backup's own
            // entry, which checks its content.
            if (operation.kind == "temporary" && backupPaths.Contains(operation.portable_path)) {
                continue;
            }
            var artifactPath = operation.kind == "temporary"
                ? operation.portable_path
                : operation.backup_portable_path;
            if (artifactPath is null) {
                continue;
            }
            var artifact = Absolute(source, artifactPath);
            if (!PathExists(artifact)) {
                continue;
            }
            // A moved-aside directory must keep its journaled volume and file index before its
            // whole tree is deleted.
            if (operation.kind == "removed_directory") {
                if (operation.directory_volume is null || operation.directory_file_index is null) {
                    RecoveryFailed();
                }
                VerifyRecoveryDirectory(artifact, source, operation.directory_volume!.Value, operation.directory_file_index!.Value);
                RemoveVerifiedDirectoryTree(artifact, source, operation.directory_volume.Value, operation.directory_file_index.Value);
                continue;
            }
            // File backups must hold the journaled before content before they are deleted, and
            // must be gone afterwards.
            if (operation.before is not null && operation.kind != "temporary") {
                VerifyTransactionFile(artifact, source, operation.before);
                File.Delete(artifact);
                if (PathExists(artifact)) {
                    RecoveryFailed();
                }
                continue;
            }
            // Reached for temporaries, and for backup paths of entries that carry no before entry.
            RemoveRecoveryTemporary(artifact, source);
        }
    }

    /// <summary>
    /// A missing path counts as done. A present one must be a single-link file that is not a
    /// reparse point, on the source volume, whose final path lies inside the source root.
    /// </summary>
    private static void RemoveRecoveryTemporary(string path, DoATaskWorkspaceRoot source) {
        if (!PathExists(path)) {
            return;
        }
        using (var handle = OpenMetadata(path, false)) {
            var information = GetInfo(handle);
            if (!IsRegularFile(information)
                || IsReparsePoint(information)
                || information.VolumeSerialNumber != source.Volume
                || information.NumberOfLinks != 1
                || !IsWithin(source.Path, FinalPath(handle))) {
                RecoveryFailed();
            }
        }
        File.Delete(path);
        if (PathExists(path)) {
            RecoveryFailed();
        }
    }

    /// <summary>
    /// Any exception, including a missing file or a locked handle, is treated as a mismatch.
    /// </summary>
    private static bool FileMatches(
        string path,
        DoATaskWorkspaceRoot source,
        DoATaskWorkspaceNativeManifestEntry expected
    ) {
        try {
            VerifyTransactionFile(path, source, expected);
            return true;
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Win32 errors 2 and 3 (file or path not found) mean absent. Any other failure, such as access
    /// denied, counts as present, so callers take the branch that checks further.
    /// </summary>
    private static bool PathExists(string path) {
        if (TryGetAttributes(path, out _)) {
            return true;
        }
        var error = Marshal.GetLastWin32Error();
        return error is not 2 and not 3;
    }

    /// <summary>
    /// Checks that the path is a real directory on the source volume, inside the source root. A
    /// null expected volume or file index skips that identity check.
    /// </summary>
    private static void VerifyRecoveryDirectory(
        string path,
        DoATaskWorkspaceRoot source,
        uint? expectedVolume,
        ulong? expectedFileIndex
    ) {
        using (var handle = OpenMetadata(path, true)) {
            var information = GetInfo(handle);
            if (!IsDirectory(information)
                || IsReparsePoint(information)
                || information.VolumeSerialNumber != source.Volume
                || (expectedVolume is not null && information.VolumeSerialNumber != expectedVolume.Value)
                || (expectedFileIndex is not null && FileIndex(information) != expectedFileIndex.Value)
                || !IsWithin(source.Path, FinalPath(handle))) {
                RecoveryFailed();
            }
        }
    }

    /// <summary>
    /// Converts any validation exception into recovery_required.
    /// </summary>
    private static void ValidateRecoveryPath(string path) {
        try {
            DoATaskWorkspaceApplyProtocol.ValidatePortablePath(path);
        } catch {
            RecoveryFailed();
        }
    }

    /// <summary>
    /// Declared with a return type so it can sit on the right side of ?? where an entry is
    /// required.
    /// </summary>
    private static DoATaskWorkspaceNativeManifestEntry RecoveryFailedEntry() {
        throw new DoATaskWorkspaceApplyBrokerException("recovery_required");
    }

    private static void RecoveryFailed() {
        throw new DoATaskWorkspaceApplyBrokerException("recovery_required");
    }

    /// <summary>
    /// Used only when nothing has taken effect. A conflict is reported only when exactly one tree
    /// has drifted: a changed source with an intact stage, or a changed stage with an intact
    /// source. Otherwise the original exception is thrown again.
    /// </summary>
    private static DoATaskWorkspaceNativeReceipt ConflictReceiptIfProvable(
        DoATaskWorkspaceNativeCommand command,
        DoATaskWorkspaceRoot source,
        DoATaskWorkspaceRoot stage,
        Dictionary<string, DoATaskWorkspaceNativeManifestEntry> baseline,
        Dictionary<string, DoATaskWorkspaceNativeManifestEntry> staged,
        string startedAt,
        Exception original
    ) {
        Dictionary<string, DoATaskWorkspaceNativeManifestEntry>? observedSource = null;
        Dictionary<string, DoATaskWorkspaceNativeManifestEntry>? observedStage = null;
        try {
            observedSource = Scan(source);
        } catch { }
        try {
            observedStage = Scan(stage);
        } catch { }
        if (ManifestEquals(observedStage, staged)
            && !ManifestEquals(observedSource, baseline)) {
            return Receipt(
                command,
                "conflict",
                "source_changed",
                0,
                0,
                "different",
                false,
                startedAt,
                sourceMatched: false);
        }
        if (ManifestEquals(observedSource, baseline)
            && !ManifestEquals(observedStage, staged)) {
            return Receipt(
                command,
                "conflict",
                "stage_changed",
                0,
                0,
                "approved_baseline",
                false,
                startedAt,
                stageMatched: false);
        }
        throw original;
    }

    /// <summary>
    /// Builds the receipt under a fixed protocol identifier, copying the authority fields from the
    /// command. The completion time is taken when the receipt is built.
    /// </summary>
    private static DoATaskWorkspaceNativeReceipt Receipt(
        DoATaskWorkspaceNativeCommand command,
        string status,
        string? failureReason,
        int applied,
        int reverted,
        string finalState,
        bool reconciliationRequired,
        string startedAt,
        bool sourceMatched = true,
        bool stageMatched = true
    ) => new(
        "welravik.do-a-task-local-workspace-staging/v1",
        command.authority.apply_attempt_id,
        command.authority.staging_id,
        command.authority.change_set_id,
        command.authority.execution_id,
        command.authority.source_root_handle_sha256,
        command.authority.change_count,
        applied,
        reverted,
        sourceMatched,
        stageMatched,
        finalState,
        reconciliationRequired,
        failureReason,
        status,
        startedAt,
        DoATaskWorkspaceApplyProtocol.Timestamp());

    /// <summary>
    /// Maps Win32 error 112 (disk full) to disk_full, and 5, 32 or 33 (access denied, sharing
    /// violation, lock violation) to file_locked. Any other error, including non-native ones, gives
    /// apply_failed.
    /// </summary>
    private static string FailureReason(Exception error) =>
        error is Win32Exception native && native.NativeErrorCode == 112
            ? "disk_full"
            : error is Win32Exception locked && locked.NativeErrorCode is 5 or 32 or 33
                ? "file_locked"
                : "apply_failed";

    /// <summary>
    /// Opens the root itself without following a reparse point and rejects anything that is not a
    /// plain directory. Returns its final path, volume serial and file index.
    /// </summary>
    private static DoATaskWorkspaceRoot ResolveRoot(string path) {
        using var handle = OpenMetadata(path, true);
        var information = GetInfo(handle);
        if (!IsDirectory(information) || IsReparsePoint(information)) {
            throw new DoATaskWorkspaceApplyBrokerException("boundary_invalid");
        }
        return new(FinalPath(handle), information.VolumeSerialNumber, FileIndex(information));
    }

    /// <summary>
    /// Resolves the stored path again and requires the same volume and file index, so a
    /// renamed-and-replaced root is detected.
    /// </summary>
    private static void VerifyRoot(DoATaskWorkspaceRoot root) {
        var current = ResolveRoot(root.Path);
        if (current.Volume != root.Volume || current.FileIndex != root.FileIndex) {
            throw new DoATaskWorkspaceApplyBrokerException("boundary_invalid");
        }
    }

    /// <summary>
    /// Builds a manifest of the tree: one directory entry per directory and a hashed entry per
    /// file. It allows at most 100,000 entries and 2 GiB of file data in total, refuses reparse
    /// points, other volumes and multi-link files, and checks the root's identity before and after.
    /// </summary>
    private static Dictionary<string, DoATaskWorkspaceNativeManifestEntry>
    Scan(
        DoATaskWorkspaceRoot root,
        HashSet<string>? ignoring = null
    ) {
        VerifyRoot(root);
        var entries = new Dictionary<string, DoATaskWorkspaceNativeManifestEntry>(StringComparer.Ordinal);
        var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var totalBytes = 0L;
        void Visit(string directory, List<string> segments) {
            // Children are visited in ordinal name order, so a scan always walks the tree in the
            // same order.
            foreach (var child in Directory.EnumerateFileSystemEntries(directory).OrderBy(value => Path.GetFileName(value), StringComparer.Ordinal)) {
                var name = Path.GetFileName(child);
                var nextSegments = new List<string>(segments) { name };
                // Names are normalized to NFC before validation, so a name's portable path does
                // not depend on its Unicode composition form.
                var portablePath = string.Join('/', nextSegments).Normalize(NormalizationForm.FormC);
                DoATaskWorkspaceApplyProtocol.ValidatePortablePath(portablePath);
                // An ignored path is skipped before recursion, so its whole subtree is left out
                // too.
                if (ignoring?.Contains(portablePath) == true) {
                    continue;
                }
                // The identity set ignores case, so two names differing only in case are refused.
                // The count is checked before adding, which caps the manifest at 100,000 entries.
                if (!identities.Add(portablePath) || entries.Count >= 100_000) {
                    throw new DoATaskWorkspaceApplyBrokerException("boundary_invalid");
                }
                using var handle = OpenMetadata(child, true);
                var information = GetInfo(handle);
                if (IsReparsePoint(information) || information.VolumeSerialNumber != root.Volume) {
                    throw new DoATaskWorkspaceApplyBrokerException("boundary_invalid");
                }
                if (IsDirectory(information)) {
                    var childPath = FinalPath(handle);
                    if (!IsWithin(root.Path, childPath)) {
                        throw new DoATaskWorkspaceApplyBrokerException("boundary_invalid");
                    }
                    entries[portablePath] = new(portablePath, "directory", null, 0, true);
                    Visit(childPath, nextSegments);
                    // After recursing, the directory is reopened and its identity compared, so a
                    // directory swapped while its children were scanned is reported as
                    // source_changed.
                    using var descriptor = OpenMetadata(child, true);
                    var current = GetInfo(descriptor);
                    if (current.VolumeSerialNumber != information.VolumeSerialNumber || FileIndex(current) != FileIndex(information)) {
                        throw new DoATaskWorkspaceApplyBrokerException("source_changed");
                    }
                    continue;
                }
                // Only single-link regular files are hashed. Any other kind of entry falls through
                // to boundary_invalid.
                if (IsRegularFile(information) && information.NumberOfLinks == 1) {
                    var entry = InspectFile(child, root, portablePath);
                    // checked makes an overflow throw. The limit of 2,147,483,648 bytes applies to
                    // the sum of all files, not to each one.
                    totalBytes = checked(totalBytes + entry.byte_size);
                    if (totalBytes > 2_147_483_648L) {
                        throw new DoATaskWorkspaceApplyBrokerException("boundary_invalid");
                    }
                    entries[portablePath] = entry;
                    continue;
                }
                throw new DoATaskWorkspaceApplyBrokerException("boundary_invalid");
            }
        }
        Visit(root.Path, []);
        VerifyRoot(root);
        return entries;
    }

    /// <summary>
    /// Hashes a file through a handle that refuses reparse points and multi-link files. The digest
    /// covers the prefix "file\0" followed by the content, so it differs from a plain SHA-256 of
    /// the bytes. Metadata taken before and after reading must agree and the byte count must equal
    /// the final size; otherwise a concurrent write is reported as source_changed.
    /// </summary>
    private static DoATaskWorkspaceNativeManifestEntry InspectFile(string path, DoATaskWorkspaceRoot root, string portablePath) {
        using var handle = OpenRead(path);
        var information = GetInfo(handle);
        if (!IsRegularFile(information) || IsReparsePoint(information)
            || information.VolumeSerialNumber != root.Volume || information.NumberOfLinks != 1) {
            throw new DoATaskWorkspaceApplyBrokerException("boundary_invalid");
        }
        using var stream = new FileStream(handle, FileAccess.Read);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData("file\0"u8);
        var total = 0L;
        var buffer = new byte[ChunkBytes];
        while (true) {
            var count = stream.Read(buffer, 0, buffer.Length);
            if (count == 0) {
                break;
            }
            hash.AppendData(buffer, 0, count);
            total = checked(total + count);
            if (total > 2_147_483_648L) {
                throw new DoATaskWorkspaceApplyBrokerException("boundary_invalid");
            }
        }
        var after = GetInfo(handle);
        if (!SameVersion(information, after) || total != FileSize(after)) {
            throw new DoATaskWorkspaceApplyBrokerException("source_changed");
        }
        return new(portablePath, "file", Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant(), total, false);
    }

    /// <summary>
    /// Compares both portable path and content with the expected entry. VerifyTransactionFile below
    /// compares content only, for files stored under a backup or quarantine name.
    /// </summary>
    private static void VerifyFile(string path, DoATaskWorkspaceRoot root, DoATaskWorkspaceNativeManifestEntry expected) {
        if (!EntryEquals(InspectFile(path, root, Portable(root, path)), expected)) {
            throw new DoATaskWorkspaceApplyBrokerException("source_changed");
        }
    }

    private static void VerifyTransactionFile(
        string path,
        DoATaskWorkspaceRoot root,
        DoATaskWorkspaceNativeManifestEntry expected
    ) {
        if (!EntryContentEquals(InspectFile(path, root, Portable(root, path)), expected)) {
            throw new DoATaskWorkspaceApplyBrokerException("source_changed");
        }
    }

    /// <summary>
    /// Copies a staged file to a dot-named temporary in destinationParent after verifying the
    /// staged copy. The temporary is journaled before it is created, and CreateNew fails if the
    /// name already exists. The copied bytes are flushed to disk and hashed with the same prefix as
    /// InspectFile, so a stage file changed after verification is caught as stage_changed. On any
    /// failure the temporary is deleted.
    /// </summary>
    private static string CopyStagedFile(string stagePath, DoATaskWorkspaceRoot stage, DoATaskWorkspaceRoot destinationRoot, string destinationParent, DoATaskWorkspaceNativeManifestEntry expected, string token, Action<DoATaskWorkspaceApplyJournalOperation> recordMutation) {
        VerifyFile(stagePath, stage, expected);
        var temporary = destinationParent + "\\." + token;
        EnsureAbsent(temporary);
        recordMutation(new("temporary", Portable(destinationRoot, temporary), null, null, expected));
        try {
            using var source = OpenRead(stagePath);
            using var sourceStream = new FileStream(source, FileAccess.Read);
            using var destination = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, ChunkBytes, FileOptions.WriteThrough);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            hash.AppendData("file\0"u8);
            var total = 0L;
            var buffer = new byte[ChunkBytes];
            while (true) {
                var count = sourceStream.Read(buffer, 0, buffer.Length);
                if (count == 0) {
                    break;
                }
                destination.Write(buffer, 0, count);
                hash.AppendData(buffer, 0, count);
                total = checked(total + count);
                if (total > 2_147_483_648L) {
                    throw new DoATaskWorkspaceApplyBrokerException("stage_changed");
                }
            }
            destination.Flush(true);
            var digest = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            if (digest != expected.sha256 || total != expected.byte_size) {
                throw new DoATaskWorkspaceApplyBrokerException("stage_changed");
            }
            return temporary;
        } catch {
            TryDeleteKnownFile(temporary);
            throw;
        }
    }

    /// <summary>
    /// Walks each parent prefix of the path. For a/b/c.txt it checks a, then a/b. An existing
    /// prefix must be a plain directory. A missing one must appear in the staged manifest as a
    /// directory, and is journaled, created exclusively and recorded for rollback.
    /// </summary>
    private static void EnsureParentDirectories(DoATaskWorkspaceRoot root, string portablePath, Dictionary<string, DoATaskWorkspaceNativeManifestEntry> staged, Action<DoATaskWorkspaceApplyJournalOperation> recordMutation, List<DoATaskWorkspaceAppliedOperation> operations) {
        var segments = portablePath.Split('/');
        var partial = "";
        var absolute = root.Path;
        for (var index = 0; index < segments.Length - 1; index++) {
            partial = partial.Length == 0 ? segments[index] : partial + "/" + segments[index];
            absolute = absolute + "\\" + segments[index];
            if (TryGetAttributes(absolute, out var attributes)) {
                if (!attributes.HasFlag(FileAttributes.Directory) || attributes.HasFlag(FileAttributes.ReparsePoint)) {
                    throw new DoATaskWorkspaceApplyBrokerException("boundary_invalid");
                }
                continue;
            }
            if (!staged.TryGetValue(partial, out var directory) || directory.kind != "directory") {
                throw new DoATaskWorkspaceApplyBrokerException("boundary_invalid");
            }
            recordMutation(new("created_directory", partial, null, null, staged[partial]));
            CreateDirectoryExclusive(absolute);
            operations.Add(new DoATaskCreatedDirectory(absolute));
        }
    }

    /// <summary>
    /// Moves each baseline-only directory to a uniquely named backup at the source root, deepest
    /// first by slash count. For example, a/b (one slash) is moved before a (none). The journal
    /// keeps the directory's volume and file index so recovery can confirm the same directory.
    /// </summary>
    private static void RemoveObsoleteDirectories(DoATaskWorkspaceRoot root,
        Dictionary<string, DoATaskWorkspaceNativeManifestEntry> baseline,
        Dictionary<string, DoATaskWorkspaceNativeManifestEntry> staged,
        Action<DoATaskWorkspaceApplyJournalOperation> recordMutation,
        List<DoATaskWorkspaceAppliedOperation> operations
    ) {
        var removed = baseline.Values
            .Where(entry => entry.kind == "directory" && !staged.ContainsKey(entry.portable_path))
            .OrderByDescending(entry => entry.portable_path.Count(c => c == '/'));
        foreach (var entry in removed) {
            var absolute = Absolute(root, entry.portable_path);
            using var handle = OpenMetadata(absolute, true);
            var information = GetInfo(handle);
            if (!IsDirectory(information) || IsReparsePoint(information) || information.VolumeSerialNumber != root.Volume) {
                throw new DoATaskWorkspaceApplyBrokerException("boundary_invalid");
            }
            var backup = root.Path + "\\.welravik-do-a-task-directory-" + Guid.NewGuid().ToString("D");
            EnsureAbsent(backup);
            recordMutation(new(
                "removed_directory",
                entry.portable_path,
                Portable(root, backup),
                entry,
                null,
                information.VolumeSerialNumber,
                FileIndex(information)));
            MoveExclusive(absolute, backup);
            operations.Add(new DoATaskRemovedDirectory(
                absolute,
                backup,
                information.VolumeSerialNumber,
                FileIndex(information)));
        }
    }

    /// <summary>
    /// Undoes operations newest first. It stops at the first failure and returns the number of file
    /// changes undone so far. Created and removed directories are undone but not counted.
    /// </summary>
    private static int Rollback(List<DoATaskWorkspaceAppliedOperation> operations, DoATaskWorkspaceRoot source) {
        var reverted = 0;
        foreach (var operation in operations.AsEnumerable().Reverse()) {
            try {
                switch (operation) {
                    case DoATaskCreatedDirectory created:
                        RemoveDirectory(created.Path);
                        break;
                    // A moved-aside directory must still be the same directory, by volume and file
                    // index, before it is moved back to a name that must be free.
                    case DoATaskRemovedDirectory removed: {
                        using var handle = OpenMetadata(removed.Backup, true);
                        var information = GetInfo(handle);
                        if (!IsDirectory(information)
                            || IsReparsePoint(information)
                            || information.VolumeSerialNumber != removed.Volume
                            || FileIndex(information) != removed.FileIndex) {
                            throw new DoATaskWorkspaceApplyBrokerException("rollback_failed");
                        }
                        EnsureAbsent(removed.Path);
                        MoveExclusive(removed.Backup, removed.Path);
                        break;
                    }
                    // The added file is checked, moved to a quarantine name, checked again there
                    // and only then deleted. If the second check fails, it is moved back to its
                    // path.
                    case DoATaskAddedFile added:
                        VerifyFile(added.Path, source, added.Expected);
                        var quarantine = source.Path + "\\.welravik-do-a-task-rollback-" + Guid.NewGuid().ToString("D");
                        MoveExclusive(added.Path, quarantine);
                        try {
                            VerifyTransactionFile(quarantine, source, added.Expected);
                        } catch {
                            try {
                                MoveExclusive(quarantine, added.Path);
                            } catch { }
                            throw;
                        }
                        File.Delete(quarantine);
                        reverted++;
                        break;
                    // ReplaceFile swaps the backup back into place and saves the current content
                    // under a fresh name. Once the target verifies as the before content, that
                    // saved copy is deleted.
                    case DoATaskModifiedFile modified:
                        VerifyFile(modified.Path, source, modified.After);
                        VerifyTransactionFile(modified.Backup, source, modified.Before);
                        var replacement = source.Path + "\\.welravik-do-a-task-rollback-" + Guid.NewGuid().ToString("D");
                        Replace(modified.Path, modified.Backup, replacement);
                        VerifyFile(modified.Path, source, modified.Before);
                        try {
                            VerifyTransactionFile(replacement, source, modified.After);
                        } catch {
                            // If the saved copy does not match, the swap is attempted in reverse
                            // before the error propagates.
                            var baselineCandidate = source.Path + "\\.welravik-do-a-task-rollback-baseline-" + Guid.NewGuid().ToString("D");
                            try {
                                Replace(modified.Path, replacement, baselineCandidate);
                            } catch { }
                            throw;
                        }
                        TryDeleteKnownFile(replacement);
                        reverted++;
                        break;
                    // The deleted file's path must still be free before its backup is moved back
                    // and verified.
                    case DoATaskDeletedFile deleted:
                        EnsureAbsent(deleted.Path);
                        VerifyTransactionFile(deleted.Backup, source, deleted.Before);
                        MoveExclusive(deleted.Backup, deleted.Path);
                        VerifyFile(deleted.Path, source, deleted.Before);
                        reverted++;
                        break;
                }
            } catch {
                return reverted;
            }
        }
        return reverted;
    }

    /// <summary>
    /// Each backup is verified before it is deleted, so an unexpected file is never removed. Any
    /// exception propagates to Apply, where it becomes recovery_required.
    /// </summary>
    private static void CleanupBackups(List<DoATaskWorkspaceAppliedOperation> operations, DoATaskWorkspaceRoot source) {
        foreach (var operation in operations) {
            switch (operation) {
                case DoATaskModifiedFile modified:
                    VerifyTransactionFile(modified.Backup, source, modified.Before);
                    File.Delete(modified.Backup);
                    break;
                case DoATaskDeletedFile deleted:
                    VerifyTransactionFile(deleted.Backup, source, deleted.Before);
                    File.Delete(deleted.Backup);
                    break;
                case DoATaskRemovedDirectory removed:
                    VerifyRecoveryDirectory(
                        removed.Backup,
                        source,
                        removed.Volume,
                        removed.FileIndex);
                    RemoveVerifiedDirectoryTree(
                        removed.Backup,
                        source,
                        removed.Volume,
                        removed.FileIndex);
                    break;
            }
        }
    }

    /// <summary>
    /// Scanning the directory as its own root proves it holds only plain files and directories
    /// within the scan limits before the recursive delete runs.
    /// </summary>
    private static void RemoveVerifiedDirectoryTree(
        string path,
        DoATaskWorkspaceRoot source,
        uint expectedVolume,
        ulong expectedFileIndex
    ) {
        VerifyRecoveryDirectory(path, source, expectedVolume, expectedFileIndex);
        Scan(ResolveRoot(path));
        Directory.Delete(path, recursive: true);
        if (PathExists(path)) {
            RecoveryFailed();
        }
    }

    /// <summary>
    /// Exact equality of manifests: equal counts plus every expected entry present and equal means
    /// there are no extra entries either. A null observed manifest never matches.
    /// </summary>
    private static bool ManifestEquals(
        Dictionary<string, DoATaskWorkspaceNativeManifestEntry>? observed,
        Dictionary<string, DoATaskWorkspaceNativeManifestEntry> expected
    ) {
        if (observed is null || observed.Count != expected.Count) {
            return false;
        }
        foreach (var (path, entry) in expected) {
            if (!observed.TryGetValue(path, out var current) || !EntryEquals(current, entry)) {
                return false;
            }
        }
        return true;
    }

    private static bool EntryEquals(DoATaskWorkspaceNativeManifestEntry left, DoATaskWorkspaceNativeManifestEntry right) =>
        left.portable_path == right.portable_path && EntryContentEquals(left, right);

    /// <summary>
    /// owner_executable is compared only for non-file entries.
    /// </summary>
    private static bool EntryContentEquals(DoATaskWorkspaceNativeManifestEntry left, DoATaskWorkspaceNativeManifestEntry right) =>
        left.kind == right.kind
        && left.sha256 == right.sha256
        && left.byte_size == right.byte_size
        && (left.kind == "file" || left.owner_executable == right.owner_executable);

    /// <summary>
    /// Opens a handle for attributes and identity only, on the link itself rather than its target.
    /// Directory handles need backup semantics.
    /// </summary>
    private static SafeFileHandle OpenMetadata(string path, bool directory) {
        var flags = NativeFileFlagOpenReparsePoint;
        if (directory) {
            flags |= NativeFileFlagBackupSemantics;
        }
        var handle = CreateFile(path, NativeMetadataAccess, NativeFileShareAll, IntPtr.Zero, NativeOpenExisting, flags, IntPtr.Zero);
        return handle.IsInvalid ? throw NativeError() : handle;
    }

    /// <summary>
    /// Opens for sequential reading without following reparse points. Directories and reparse
    /// points are refused after opening, and the handle is disposed before throwing.
    /// </summary>
    private static SafeFileHandle OpenRead(string path) {
        var handle = CreateFile(path, NativeFileRead, NativeFileShareAll, IntPtr.Zero, NativeOpenExisting, NativeFileFlagSequentialScan | NativeFileFlagOpenReparsePoint, IntPtr.Zero);
        if (handle.IsInvalid) {
            throw NativeError();
        }
        var information = GetInfo(handle);
        if (IsReparsePoint(information) || !IsRegularFile(information)) {
            handle.Dispose();
            throw new DoATaskWorkspaceApplyBrokerException("boundary_invalid");
        }
        return handle;
    }

    private static ByHandleFileInformation GetInfo(SafeFileHandle handle) =>
        GetFileInformationByHandle(handle, out var information) ? information : throw NativeError();

    /// <summary>
    /// A 32,768-character buffer covers the longest extended-length path. A return of 0 signals an
    /// error, and a value at or above the capacity means the buffer was too small. The prefixes are
    /// then stripped: for example, \\?\C:\w becomes C:\w and \\?\UNC\srv\s becomes \\srv\s.
    /// </summary>
    private static string FinalPath(SafeFileHandle handle) {
        var buffer = new StringBuilder(32_768);
        var length = GetFinalPathNameByHandle(handle, buffer, (uint)buffer.Capacity, 0);
        if (length == 0 || length >= buffer.Capacity) {
            throw NativeError();
        }
        var value = buffer.ToString();
        if (value.StartsWith("\\\\?\\UNC\\", StringComparison.OrdinalIgnoreCase)) {
            return "\\\\" + value[8..];
        }
        return value.StartsWith("\\\\?\\", StringComparison.Ordinal) ? value[4..] : value;
    }

    /// <summary>
    /// With no replace flag, an existing destination makes the move fail instead of overwriting it.
    /// </summary>
    private static void MoveExclusive(string source, string destination) {
        if (!MoveFileEx(source, destination, NativeMoveFileWriteThrough)) {
            throw NativeError();
        }
    }

    /// <summary>
    /// Any failure is reported as uncertain, since ReplaceFile can fail after doing part of its
    /// work.
    /// </summary>
    private static void Replace(string target, string replacement, string backup) {
        if (!ReplaceFile(target, replacement, backup, 0, IntPtr.Zero, IntPtr.Zero)) {
            throw new DoATaskWorkspaceEffectUncertainException(Marshal.GetLastWin32Error());
        }
    }

    /// <summary>
    /// CreateDirectory fails if the path already exists, which keeps directory creation exclusive.
    /// </summary>
    private static void CreateDirectoryExclusive(string path) {
        if (!CreateDirectory(path, IntPtr.Zero)) {
            throw NativeError();
        }
    }

    private static void RemoveDirectory(string path) {
        if (!DoATaskWorkspaceNativeMethods.RemoveDirectory(path)) {
            throw NativeError();
        }
    }

    /// <summary>
    /// An existing path means something appeared that the plan did not expect, so it raises
    /// source_changed. Errors other than not-found raise the native error.
    /// </summary>
    private static void EnsureAbsent(string path) {
        if (TryGetAttributes(path, out _)) {
            throw new DoATaskWorkspaceApplyBrokerException("source_changed");
        }
        var error = Marshal.GetLastWin32Error();
        if (error != 2 && error != 3) {
            throw new Win32Exception(error);
        }
    }

    /// <summary>
    /// GetFileAttributes returns 0xFFFFFFFF (INVALID_FILE_ATTRIBUTES) on failure, and the caller
    /// then reads the last Win32 error.
    /// </summary>
    private static bool TryGetAttributes(string path, out FileAttributes attributes) {
        var value = GetFileAttributes(path);
        attributes = unchecked((FileAttributes)value);
        return value != 0xFFFFFFFF;
    }

    /// <summary>
    /// Best-effort cleanup: only plain non-directory, non-reparse entries are deleted, and every
    /// error is swallowed.
    /// </summary>
    private static void TryDeleteKnownFile(string path) {
        try {
            if (TryGetAttributes(path, out var attributes)
                && !attributes.HasFlag(FileAttributes.Directory)
                && !attributes.HasFlag(FileAttributes.ReparsePoint)) {
                File.Delete(path);
            }
        } catch { }
    }

    private static Win32Exception NativeError() => new(Marshal.GetLastWin32Error());

    /// <summary>
    /// Example: attempt id a1, change 3, suffix new gives welravik-do-a-task-a1-3-new- followed by
    /// a GUID.
    /// </summary>
    private static string Token(DoATaskWorkspaceNativeCommand command, int index, string suffix) =>
        "welravik-do-a-task-" + command.authority.apply_attempt_id + $"-{index}-{suffix}-" + Guid.NewGuid().ToString("D");

    /// <summary>
    /// For example, root C:\w and a/b.txt give C:\w\a\b.txt.
    /// </summary>
    private static string Absolute(DoATaskWorkspaceRoot root, string portablePath) =>
        root.Path + "\\" + portablePath.Replace('/', '\\');

    /// <summary>
    /// The inverse of Absolute. It assumes the path starts with the root followed by one separator.
    /// </summary>
    private static string Portable(DoATaskWorkspaceRoot root, string absolutePath) =>
        absolutePath[(root.Path.Length + 1)..].Replace('\\', '/');

    /// <summary>
    /// Requires the separator after the root, so C:\work2 is not within C:\work, and the root
    /// itself is not within itself. The comparison ignores case.
    /// </summary>
    private static bool IsWithin(string root, string candidate) =>
        candidate.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase);

    private static bool IsDirectory(ByHandleFileInformation info) =>
        ((FileAttributes)info.FileAttributes).HasFlag(FileAttributes.Directory);

    /// <summary>
    /// Anything that is not a directory counts here. Callers test IsReparsePoint separately.
    /// </summary>
    private static bool IsRegularFile(ByHandleFileInformation info) =>
        !IsDirectory(info);

    private static bool IsReparsePoint(ByHandleFileInformation info) =>
        ((FileAttributes)info.FileAttributes).HasFlag(FileAttributes.ReparsePoint);

    /// <summary>
    /// Joins the two 32-bit halves of the file index into the 64-bit identity used with the volume
    /// serial.
    /// </summary>
    private static ulong FileIndex(ByHandleFileInformation info) =>
        ((ulong)info.FileIndexHigh << 32) | info.FileIndexLow;

    private static long FileSize(ByHandleFileInformation info) =>
        ((long)info.FileSizeHigh << 32) | info.FileSizeLow;

    private static long FileTime(DoATaskWorkspaceNativeMethods.FileTime value) =>
        ((long)value.High << 32) | value.Low;

    /// <summary>
    /// Two snapshots are the same version when volume, file index, link count, size and last write
    /// time all agree.
    /// </summary>
    private static bool SameVersion(ByHandleFileInformation left, ByHandleFileInformation right) =>
        left.VolumeSerialNumber == right.VolumeSerialNumber
        && FileIndex(left) == FileIndex(right)
        && left.NumberOfLinks == right.NumberOfLinks
        && FileSize(left) == FileSize(right)
        && FileTime(left.LastWriteTime) == FileTime(right.LastWriteTime);
}
