/*
 * Keeps a crash-recovery journal for applying a staged change set to a workspace, stored as a JSON
 * file beside the staging root and sealed with an HMAC keyed by the command's local nonce. Create
 * writes a fresh "applying" journal and fails if one already exists. Load reads an existing one
 * back and rejects it unless its bytes, HMAC and every authority field match the current command.
 * Append records operations and MarkApplied switches the phase; each replaces the in-memory
 * payload only when the write through a temp file and an atomic move succeeds. Remove deletes the
 * journal after checking that it is a plain file with a single link.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace MelsaTra;

internal sealed partial class DoATaskWorkspaceApplyJournal
{
    /// <summary>
    /// Written into every payload and required verbatim by Load, so a journal in another format
    /// version is rejected rather than interpreted.
    /// </summary>
    internal const string Version = "welravik.do-a-task-workspace-apply-journal/v1";
    /// <summary>
    /// Upper bound of 8 MiB on the serialized envelope, checked when writing in Persist and again
    /// when reading in ReadExactFile.
    /// </summary>
    const int MaximumBytes = 8388608;
    /// <summary>
    /// Cap on recorded operations: Append refuses the 4097th and Load rejects any journal holding
    /// more.
    /// </summary>
    const int MaximumOperations = 4096;
    readonly string path;
    /// <summary>
    /// UTF-8 bytes of the command's local nonce, used as the HMAC key on every write; Load derives
    /// the same key from its command, so a journal only verifies for a command carrying that nonce.
    /// </summary>
    readonly byte[] key;
    /// <summary>
    /// Replaced as a whole by PersistUpdate rather than mutated, so it matches the last payload
    /// successfully written.
    /// </summary>
    DoATaskWorkspaceApplyJournalPayload payload;

    DoATaskWorkspaceApplyJournal(
        string path,
        byte[] key,
        DoATaskWorkspaceApplyJournalPayload payload
    )
    {
        this.path = path;
        this.key = key;
        this.payload = payload;
    }

    internal string Phase => payload.phase;
    internal string StartedAt => payload.started_at;
    internal IReadOnlyList<DoATaskWorkspaceApplyJournalOperation> Operations => payload.operations;

    internal static DoATaskWorkspaceApplyJournal Create(
        DoATaskWorkspaceNativeCommand command,
        string sourceRootPath,
        string stagingRootPath,
        string startedAt
    )
    {
        // The path depends only on the staging root's parent and the staging id, so Create and
        // Load for the same command address the same file.
        string path = JournalPath(stagingRootPath, command.authority.staging_id);
        // An existing journal belongs to an earlier attempt for this staging id; it has to be read
        // through Load and is never overwritten here.
        if (JournalExists(path))
            throw new DoATaskWorkspaceApplyJournalException("invalid");
        var journal = new DoATaskWorkspaceApplyJournal(
            path,
            Encoding.UTF8.GetBytes(command.local_nonce),
            new DoATaskWorkspaceApplyJournalPayload(
                Version,
                "applying",
                command.platform,
                command.authority.apply_attempt_id,
                command.authority.staging_id,
                command.authority.change_set_id,
                command.authority.execution_id,
                command.authority.source_root_handle_sha256,
                command.authority.staging_root_handle_sha256,
                command.claim.local_nonce_sha256,
                command.authority.change_count,
                sourceRootPath,
                stagingRootPath,
                command.source_snapshot_sha256,
                command.staged_snapshot_sha256,
                startedAt,
                []
            )
        );
        // Create-only write: without the replace flag, the final move fails if a file already sits
        // at the journal path.
        journal.Persist(true);
        return journal;
    }

    internal static DoATaskWorkspaceApplyJournal? Load(
        DoATaskWorkspaceNativeCommand command,
        string sourceRootPath,
        string stagingRootPath
    )
    {
        string path = JournalPath(stagingRootPath, command.authority.staging_id);
        // A missing journal is not an error; null tells the caller there is nothing to resume.
        if (!JournalExists(path))
            return null;
        var bytes = ReadExactFile(path);
        DoATaskWorkspaceApplyJournalEnvelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<DoATaskWorkspaceApplyJournalEnvelope>(
                bytes,
                JsonOptions
            );
        }
        catch (DoATaskWorkspaceApplyJournalException)
        {
            throw;
        }
        catch
        {
            // Any other parse failure, such as malformed JSON or a type mismatch, is reported with
            // the single "invalid" reason.
            throw new DoATaskWorkspaceApplyJournalException("invalid");
        }
        if (envelope is null)
            throw new DoATaskWorkspaceApplyJournalException("invalid");
        // Serializing the parsed envelope again must reproduce the file byte for byte, so only the
        // compact form Persist writes is accepted; added whitespace, reordered or unknown
        // properties change the bytes and fail here.
        if (!Serialize(envelope).SequenceEqual(bytes))
            throw new DoATaskWorkspaceApplyJournalException("invalid");
        var nonce = Encoding.UTF8.GetBytes(command.local_nonce);
        // The HMAC covers the serialized payload alone, the same bytes Persist hashes before
        // wrapping them in the envelope.
        var expected = Hmac(Serialize(envelope.payload), nonce);
        var actual = ParseHex(envelope.hmac_sha256);
        var expectedBytes = ParseHex(expected);
        var payload = envelope.payload;
        // The digest comparison takes the same time wherever the bytes differ; every authority
        // field, both root paths (case-insensitively) and both snapshot hashes must also match the
        // current command, so a journal cannot be carried over to another attempt.
        if (
            !CryptographicOperations.FixedTimeEquals(expectedBytes, actual)
            || payload.journal_version != Version
            || payload.phase is not ("applying" or "applied")
            || payload.platform != command.platform
            || payload.apply_attempt_id != command.authority.apply_attempt_id
            || payload.staging_id != command.authority.staging_id
            || payload.change_set_id != command.authority.change_set_id
            || payload.execution_id != command.authority.execution_id
            || payload.source_root_handle_sha256 != command.authority.source_root_handle_sha256
            || payload.staging_root_handle_sha256 != command.authority.staging_root_handle_sha256
            || payload.local_nonce_sha256 != command.claim.local_nonce_sha256
            || payload.change_count != command.authority.change_count
            || !StringComparer.OrdinalIgnoreCase.Equals(payload.source_root_path, sourceRootPath)
            || !StringComparer.OrdinalIgnoreCase.Equals(payload.staging_root_path, stagingRootPath)
            || payload.source_snapshot_sha256 != command.source_snapshot_sha256
            || payload.staged_snapshot_sha256 != command.staged_snapshot_sha256
            || payload.operations.Length > MaximumOperations
        )
        {
            throw new DoATaskWorkspaceApplyJournalException("invalid");
        }
        // Stored operations pass the same checks Append applies, because recovery acts on what the
        // journal says.
        foreach (var operation in payload.operations)
            ValidateOperation(operation);
        return new DoATaskWorkspaceApplyJournal(path, nonce, payload);
    }

    internal void Append(DoATaskWorkspaceApplyJournalOperation operation)
    {
        // Once the phase is "applied" the journal accepts no further operations.
        if (
            payload.phase != "applying"
            || payload.operations.Length >= MaximumOperations
        )
            throw new DoATaskWorkspaceApplyJournalException("invalid");
        ValidateOperation(operation);
        // A new array is built rather than mutated, so a failed persist leaves no failed
        // operation to be written later.
        PersistUpdate(payload with
        {
            operations = [.. payload.operations, operation],
        });
    }

    internal void MarkApplied()
    {
        if (payload.phase != "applying")
            throw new DoATaskWorkspaceApplyJournalException("invalid");
        // A failed persist keeps the applying phase, so the transition can be retried.
        PersistUpdate(payload with
        {
            phase = "applied",
        });
    }

    /// <summary>
    /// Writes the updated payload over the journal; if that fails the previous payload is put
    /// back, so memory never holds what the file does not.
    /// </summary>
    void PersistUpdate(DoATaskWorkspaceApplyJournalPayload updated)
    {
        var previous = payload;
        payload = updated;
        try
        {
            // Passing false adds the replace flag, so the existing journal file is overwritten.
            Persist(false);
        }
        catch
        {
            payload = previous;
            throw;
        }
    }

    internal void Remove()
    {
        // Opened without sharing while the file is inspected.
        using var handle = OpenJournal(path, FileAccess.Read);
        var observed = GetInfo(handle);
        // Only a regular file with exactly one link is deleted, so a directory, a reparse point or
        // a hard-linked file at the journal path is refused.
        if (IsDirectory(observed) || IsReparsePoint(observed) || observed.NumberOfLinks != 1)
            throw new DoATaskWorkspaceApplyJournalException("invalid");
        // The inspection handle was opened with no sharing, so it must be closed before the delete
        // can succeed.
        handle.Dispose();
        File.Delete(path);
        // A file still visible after the delete is reported as unavailable rather than treated as
        // removed.
        if (JournalExists(path))
            throw new DoATaskWorkspaceApplyJournalException("unavailable");
    }

    void Persist(bool createOnly)
    {
        // The payload and the envelope use the same options, so Load's round-trip comparison and
        // HMAC check reproduce exactly these bytes.
        var payloadBytes = Serialize(payload);
        var bytes = Serialize(
            new DoATaskWorkspaceApplyJournalEnvelope(payload, Hmac(payloadBytes, key))
        );
        if (bytes.Length == 0 || bytes.Length > MaximumBytes)
            throw new DoATaskWorkspaceApplyJournalException("invalid");
        // A unique sibling name, the journal path plus ".tmp-" and a GUID, so a half-written file
        // never appears at the journal path itself.
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("D");
        try
        {
            using (
                var stream = new FileStream(
                    temp,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    65536,
                    FileOptions.WriteThrough
                )
            )
            {
                // Data is flushed to disk before the move, so the journal path only ever names
                // complete content.
                stream.Write(bytes);
                stream.Flush(true);
            }
            const uint MoveReplaceExisting = 0x00000001;
            const uint MoveWriteThrough = 0x00000008;
            // Write-through makes the move return only once it is on disk; updates add the replace
            // flag, while Create leaves it out so an existing journal makes the move fail.
            uint flags = MoveWriteThrough;
            if (!createOnly)
                flags |= MoveReplaceExisting;
            if (!DoATaskWorkspaceNativeMethods.MoveFileEx(temp, path, flags))
                throw new DoATaskWorkspaceApplyJournalException("unavailable");
        }
        catch
        {
            try
            {
                // Best-effort cleanup of the temp file; a failure here is swallowed so the
                // original exception is the one rethrown.
                File.Delete(temp);
            }
            catch { }
            throw;
        }
    }

    static byte[] ReadExactFile(string path)
    {
        using var handle = OpenJournal(path, FileAccess.Read);
        var before = GetInfo(handle);
        // The same plain-file checks as Remove, so a read never goes through a reparse point or a
        // hard-linked file.
        if (IsDirectory(before) || IsReparsePoint(before) || before.NumberOfLinks != 1)
            throw new DoATaskWorkspaceApplyJournalException("invalid");
        using var stream = new FileStream(handle, FileAccess.Read);
        // An empty file or one over 8 MiB is rejected before the buffer is allocated.
        if (stream.Length <= 0 || stream.Length > MaximumBytes)
            throw new DoATaskWorkspaceApplyJournalException("invalid");
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        var after = GetInfo(stream.SafeFileHandle);
        // Identity, size and last-write time are read again after the read; any difference means
        // the file changed or was swapped while being read.
        if (!SameVersion(before, after))
            throw new DoATaskWorkspaceApplyJournalException("invalid");
        return bytes;
    }

    static SafeFileHandle OpenJournal(string path, FileAccess access)
    {
        const uint GenericRead = 0x80000000;
        const uint GenericWrite = 0x40000000;
        const uint FileShareNone = 0x00000000;
        const uint OpenExisting = 3;
        const uint FlagsAndAttributes = 0x08200000;
        // Read maps to generic read access; every other FileAccess value maps to generic write
        // access.
        uint desired = access == FileAccess.Read ? GenericRead : GenericWrite;
        var handle = DoATaskWorkspaceNativeMethods.CreateFile(
            path,
            desired,
            FileShareNone,
            IntPtr.Zero,
            OpenExisting,
            FlagsAndAttributes,
            IntPtr.Zero
        );
        if (handle.IsInvalid)
        {
            handle.Dispose();
            throw new DoATaskWorkspaceApplyJournalException("unavailable");
        }
        return handle;
    }

    static DoATaskWorkspaceNativeMethods.ByHandleFileInformation GetInfo(SafeFileHandle handle)
    {
        if (
            !DoATaskWorkspaceNativeMethods.GetFileInformationByHandle(
                handle,
                out DoATaskWorkspaceNativeMethods.ByHandleFileInformation info
            )
        )
            throw new DoATaskWorkspaceApplyJournalException("unavailable");
        return info;
    }

    /// <summary>
    /// Two snapshots count as the same version of the same file only when volume, file index, size
    /// and last-write time all agree.
    /// </summary>
    static bool SameVersion(
        DoATaskWorkspaceNativeMethods.ByHandleFileInformation left,
        DoATaskWorkspaceNativeMethods.ByHandleFileInformation right
    ) =>
        left.VolumeSerialNumber == right.VolumeSerialNumber
        && left.FileIndexHigh == right.FileIndexHigh
        && left.FileIndexLow == right.FileIndexLow
        && left.FileSizeHigh == right.FileSizeHigh
        && left.FileSizeLow == right.FileSizeLow
        && left.LastWriteTime.High == right.LastWriteTime.High
        && left.LastWriteTime.Low == right.LastWriteTime.Low;

    static bool IsDirectory(DoATaskWorkspaceNativeMethods.ByHandleFileInformation info) =>
        ((FileAttributes)info.FileAttributes).HasFlag(FileAttributes.Directory);

    static bool IsReparsePoint(DoATaskWorkspaceNativeMethods.ByHandleFileInformation info) =>
        ((FileAttributes)info.FileAttributes).HasFlag(FileAttributes.ReparsePoint);

    const int ErrorFileNotFound = 2;
    const int ErrorPathNotFound = 3;

    /// <summary>
    /// For example, staging root C:\work\stage with id s1 gives
    /// C:\work\.welravik-do-a-task-apply-s1.json; a root with no parent directory is invalid.
    /// </summary>
    static string JournalPath(string stagingRootPath, string stagingId) =>
        Path.Combine(
            Path.GetDirectoryName(stagingRootPath)
                ?? throw new DoATaskWorkspaceApplyJournalException("invalid"),
            ".welravik-do-a-task-apply-" + stagingId + ".json"
        );

    static bool JournalExists(string path)
    {
        // uint.MaxValue is the failure return of GetFileAttributes; any other result, a directory
        // included, counts as existing.
        if (DoATaskWorkspaceNativeMethods.GetFileAttributes(path) != uint.MaxValue)
            return true;
        int error = Marshal.GetLastWin32Error();
        // Only not-found errors mean absent; any other error throws, so a path that cannot be
        // queried is not taken for a missing journal.
        if (error is ErrorFileNotFound or ErrorPathNotFound)
            return false;
        throw new DoATaskWorkspaceApplyJournalException("unavailable");
    }

    /// <summary>
    /// Only the shapes the broker records pass, so a journal read back from disk cannot steer
    /// recovery into an operation the broker never writes. Temporaries and backups must carry the
    /// reserved prefix: recovery deletes them, and must never delete a workspace file.
    /// </summary>
    internal static void ValidateOperation(DoATaskWorkspaceApplyJournalOperation operation)
    {
        var path = operation.portable_path;
        var backup = operation.backup_portable_path;
        var before = operation.before;
        var after = operation.after;
        // True when the manifest entry exists, has the given kind and refers to the operation's
        // own path.
        bool Entry(DoATaskWorkspaceNativeManifestEntry? entry, string kind) =>
            entry is not null && entry.kind == kind && entry.portable_path == path;
        // Backups must be portable paths whose last segment carries the reserved prefix, since
        // recovery deletes them.
        bool reservedBackup = Portable(backup) && ReservedArtifactPath(backup);
        // Directory identity is allowed only for removed_directory, where it is required.
        bool noIdentity = operation.directory_volume is null && operation.directory_file_index is null;
        // For example, a temporary at a/b/.welravik-do-a-task-t1 with after path a/b/f.txt passes,
        // since both parents are a/b; with after path a/f.txt it fails.
        bool valid = Portable(path) && operation.kind switch
        {
            // A temporary sits beside its target, so both share a parent directory.
            "temporary" => ReservedArtifactPath(path) && backup is null && before is null && noIdentity
                && after is { kind: "file" } && Portable(after.portable_path)
                && Parent(after.portable_path) == Parent(path),
            "created_directory" => backup is null && before is null && Entry(after, "directory") && noIdentity,
            "added" => backup is null && before is null && Entry(after, "file") && noIdentity,
            "modified" => reservedBackup && Entry(before, "file") && Entry(after, "file") && noIdentity,
            "deleted" => reservedBackup && Entry(before, "file") && after is null && noIdentity,
            "removed_directory" => reservedBackup && Entry(before, "directory") && after is null
                && operation.directory_volume is not null && operation.directory_file_index is not null,
            _ => false,
        };
        if (!valid)
            throw new DoATaskWorkspaceApplyJournalException("invalid");
    }

    static bool Portable(string? portablePath)
    {
        try
        {
            DoATaskWorkspaceApplyProtocol.ValidatePortablePath(portablePath!);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Everything before the last slash; a path without a slash yields an empty parent, because
    /// LastIndexOf returns -1 and Math.Max lifts it to 0.
    /// </summary>
    static string Parent(string portablePath) => portablePath[..Math.Max(0, portablePath.LastIndexOf('/'))];

    static bool ReservedArtifactPath(string portablePath)
    {
        var segments = portablePath.Split('/');
        // Only the final segment is checked, so a/.welravik-do-a-task-x/f.txt is not a reserved
        // artifact.
        return segments[^1].StartsWith(".welravik-do-a-task-", StringComparison.Ordinal);
    }

    /// <summary>
    /// Fixed options keep serialization deterministic for the round-trip check; a null naming
    /// policy writes property names as declared, and relaxed escaping leaves non-ASCII characters
    /// unescaped.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNamingPolicy = null,
        WriteIndented = false,
    };

    static byte[] Serialize<T>(T value)
    {
        try
        {
            return JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);
        }
        catch
        {
            throw new DoATaskWorkspaceApplyJournalException("invalid");
        }
    }

    static string Hmac(byte[] bytes, byte[] key) =>
        Convert.ToHexString(HMACSHA256.HashData(key, bytes)).ToLowerInvariant();

    static byte[] ParseHex(string value)
    {
        try
        {
            // Anything but 64 characters, or any non-hex character caught below, becomes
            // "invalid".
            if (value.Length != 64)
                throw new DoATaskWorkspaceApplyJournalException("invalid");
            return Convert.FromHexString(value);
        }
        catch (DoATaskWorkspaceApplyJournalException)
        {
            throw;
        }
        catch
        {
            throw new DoATaskWorkspaceApplyJournalException("invalid");
        }
    }
}
