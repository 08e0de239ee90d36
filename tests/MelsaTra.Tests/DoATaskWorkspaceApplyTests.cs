/*
 * Tests the one-shot native workspace apply. Its input is a JSON line holding an authority, a
 * claim bound to the local nonce by a SHA-256 hash, a change list, and baseline and staged
 * manifests. Line edits a single key of the valid command, and Decode must refuse every variant
 * that breaks a rule, all with the same message. Further tests cover the strict millisecond UTC
 * date form, portable-path rules, validation of journal operations, the broker refusing an expired
 * approval before its callback runs, and a mutation clock that reports its start once and refuses
 * after the deadline.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace MelsaTra.Tests;

public class DoATaskWorkspaceApplyTests
{
    const string Nonce = "nonce-0123456789abcdef";
    const string Wire = "welravik.do-a-task-workspace-native-wire/v1";
    const string Apply = "welravik.do-a-task-workspace-native-apply/v1";
    const string Guid = "0f8fad5b-d9cb-469f-a165-70867728950e";
    /// <summary>
    /// Sixty-four lower-case hex characters, the length of a SHA-256 hex digest, used for every
    /// hash field.
    /// </summary>
    static readonly string H = new('a', 64);

    static string File(string path) =>
        $$"""{"portable_path":"{{path}}","kind":"file","sha256":"{{H}}","byte_size":1,"owner_executable":false}""";

    static string Change(string path, string kind) =>
        $$"""{"portable_path":"{{path}}","relative_path_sha256":"{{H}}","kind":"{{kind}}","before_sha256":null,"after_sha256":"{{H}}","before_bytes":null,"after_bytes":1}""";

    /// <summary>
    /// The three changes agree with the manifests: src/new.txt is only in the staged manifest
    /// (added), a.txt is in both (modified), and old.txt is only in the baseline (deleted). The
    /// authority and the claim share the same ids, root handles, fingerprint and change_count of 3.
    /// local_nonce_sha256 is the lower-case hex SHA-256 of the nonce's UTF-8 bytes.
    /// </summary>
    static readonly string ValidJson = $$"""
        {"wire_version":"{{Wire}}","version":"{{Apply}}","platform":"windows",
         "authority":{"version":"authority-v1","apply_attempt_id":"attempt-1","staging_id":"stage-1","change_set_id":"set-1","execution_id":"exec-1",
           "source_root_handle_sha256":"{{H}}","staging_root_handle_sha256":"{{H}}","change_count":3,"apply_approval_fingerprint":"fp-1","expires_at":"2030-01-01T00:10:00.000Z"},
         "claim":{"version":"claim-v1","status":"claimed","apply_attempt_id":"attempt-1","staging_id":"stage-1","change_set_id":"set-1","execution_id":"exec-1",
           "desktop_instance_id":"desk-1","engine_id":"engine-1","platform":"windows","source_root_handle_sha256":"{{H}}","staging_root_handle_sha256":"{{H}}",
           "change_count":3,"apply_approval_fingerprint":"fp-1","local_nonce_sha256":"{{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Nonce))).ToLowerInvariant()}}",
           "claimed_at":"2030-01-01T00:00:00.000Z","perform_by":"2030-01-01T00:05:00.000Z"},
         "local_nonce":"{{Nonce}}","source_root_path":"C:\\work","staging_root_path":"C:\\stage\\s1","source_snapshot_sha256":"{{H}}","staged_snapshot_sha256":"{{H}}",
         "changes":[{{Change("src/new.txt", "added")}},{{Change("a.txt", "modified")}},{{Change("old.txt", "deleted")}}],
         "baseline_manifest":[{{File("a.txt")}},{{File("old.txt")}}],
         "staged_manifest":[{"portable_path":"src","kind":"directory","sha256":null,"byte_size":0,"owner_executable":true},{{File("src/new.txt")}},{{File("a.txt")}}]}
        """;

    /// <summary>
    /// The valid command with one key set to json (parsed), or removed when json is null; an
    /// array index one past the end appends.
    /// </summary>
    static byte[] Line(string? path = null, string? json = null)
    {
        // Each call parses a fresh copy, so one test's edit cannot leak into another.
        var root = JsonNode.Parse(ValidJson)!;
        if (path is not null)
        {
            var keys = path.Split('.');
            // Walks every key but the last, treating numeric keys as array indexes; for
            // "claim.engine_id", the parent is the claim object.
            var parent = keys[..^1].Aggregate(root, (node, key) => int.TryParse(key, out var i) ? node[i]! : node[key]!);
            var value = json is null ? null : JsonNode.Parse(json);
            if (parent is JsonArray array)
            {
                var index = int.Parse(keys[^1]);
                // An index equal to the count appends, so "staged_manifest.3" adds a fourth entry.
                if (index == array.Count) array.Add(value);
                else if (json is null) array.RemoveAt(index);
                else array[index] = value;
            }
            else if (json is null) parent.AsObject().Remove(keys[^1]);
            else parent[keys[^1]] = value;
        }
        return Encoding.UTF8.GetBytes(root.ToJsonString());
    }

    [Theory]
    [InlineData("--do-a-task-workspace-apply|--do-a-task-workspace-apply", "1")]
    [InlineData("--do-a-task-workspace-apply", null)]
    public void OneShotRefusesBeforeReadingStandardInput(string arguments, string? flag)
    {
        // Run reads this environment variable, and the previous value is restored in finally so
        // other tests see it unchanged.
        const string Name = "WELRAVIK_NATIVE_WORKSPACE_APPLY";
        var previous = Environment.GetEnvironmentVariable(Name);
        Environment.SetEnvironmentVariable(Name, flag);
        try
        {
            // The arguments are split on '|', so the first case passes the flag twice; both cases
            // expect exit code 2.
            Assert.Equal(2, DoATaskWorkspaceApplyOneShot.Run(arguments.Split('|')));
        }
        finally
        {
            Environment.SetEnvironmentVariable(Name, previous);
        }
    }

    [Fact]
    public void DecodesTheApprovedChangeSet()
    {
        var command = DoATaskWorkspaceApplyProtocol.Decode(Line());
        Assert.Equal("stage-1", command.authority.staging_id);
        Assert.Equal(Nonce, command.local_nonce);
        Assert.Equal(["added", "modified", "deleted"], command.changes.Select(change => change.kind));
        // The staged directory entry keeps its null sha256.
        Assert.Null(command.staged_manifest[0].sha256);
    }

    /// <summary>
    /// Claim fields must match the authority, so a different staging id, root handle, fingerprint
    /// or change count fails, and dropping changes.2 leaves two changes against a count of 3. Each
    /// change kind must agree with the manifests: src/new.txt is absent from the baseline, so it
    /// cannot be modified or deleted. A fourth staged entry fails with a ".." segment or when it
    /// repeats a.txt.
    /// </summary>
    [Theory]
    [InlineData("wire_version", "\"welravik.do-a-task-workspace-native-wire/v2\"")]
    [InlineData("version", "\"welravik.do-a-task-workspace-native-apply/v2\"")]
    [InlineData("platform", "\"linux\"")]
    [InlineData("claim.platform", "\"linux\"")]
    [InlineData("authority.version", "\"\"")]
    [InlineData("extra", "1")]
    [InlineData("claim.engine_id", null)]
    [InlineData("authority", "null")]
    [InlineData("authority.change_count", "\"3\"")]
    [InlineData("claim.staging_id", "\"stage-2\"")]
    [InlineData("claim.source_root_handle_sha256", "\"other\"")]
    [InlineData("claim.apply_approval_fingerprint", "\"fp-2\"")]
    [InlineData("claim.change_count", "2")]
    [InlineData("changes.2", null)]
    [InlineData("local_nonce", "\"nonce-other\"")]
    [InlineData("claim.claimed_at", "\"2030-01-01T00:00:00Z\"")]
    [InlineData("authority.expires_at", "\"2030-01-01 00:10:00.000Z\"")]
    [InlineData("staged_manifest.3", "{\"portable_path\":\"x/../y\",\"kind\":\"file\",\"sha256\":null,\"byte_size\":1,\"owner_executable\":false}")]
    [InlineData("staged_manifest.3", "{\"portable_path\":\"a.txt\",\"kind\":\"file\",\"sha256\":null,\"byte_size\":1,\"owner_executable\":false}")]
    [InlineData("changes.0.kind", "\"modified\"")]
    [InlineData("changes.0.kind", "\"deleted\"")]
    [InlineData("changes.1.kind", "\"added\"")]
    [InlineData("changes.1.kind", "\"renamed\"")]
    public void DecodeRefusesABrokenRule(string path, string? json)
    {
        // Every broken rule yields the same message, so the caller cannot tell which rule failed.
        var error = Assert.Throws<DoATaskWorkspaceApplyProtocolException>(() => DoATaskWorkspaceApplyProtocol.Decode(Line(path, json)));
        Assert.Equal("do_a_task_workspace_apply_protocol_invalid", error.Message);
    }

    [Fact]
    public void TimestampRoundTripsThroughParseDate()
    {
        // The +02:00 offset is converted to UTC with three fractional digits, and the parsed value
        // compares equal because DateTimeOffset equality compares instants.
        var value = new DateTimeOffset(2030, 1, 2, 3, 4, 5, 678, TimeSpan.FromHours(2));
        Assert.Equal("2030-01-02T01:04:05.678Z", DoATaskWorkspaceApplyProtocol.Timestamp(value));
        Assert.Equal(value, DoATaskWorkspaceApplyProtocol.ParseDate(DoATaskWorkspaceApplyProtocol.Timestamp(value)));
    }

    [Theory]
    [InlineData("2030-01-02T01:04:05Z")]
    [InlineData("2030-02-30T00:00:00.000Z")]
    public void ParseDateRefusesAnyOtherForm(string value)
    {
        Assert.Throws<DoATaskWorkspaceApplyProtocolException>(() => DoATaskWorkspaceApplyProtocol.ParseDate(value));
    }

    [Fact]
    public void PortablePathAcceptsAnArtifactName()
    {
        // A dot-prefixed artifact name, made of attempt, index, kind and a GUID, is accepted
        // inside a directory.
        DoATaskWorkspaceApplyProtocol.ValidatePortablePath("src/.welravik-do-a-task-attempt-1-0-new-" + Guid);
    }

    /// <summary>
    /// The refused forms are an empty segment, a ".." segment, a backslash, a control character, a
    /// trailing dot or space, a reserved device name even with an extension inside a directory, and
    /// a letter followed by a combining accent.
    /// </summary>
    [Theory]
    [InlineData("a//b")]
    [InlineData("../a")]
    [InlineData("a\\b")]
    [InlineData("a\u0001b")]
    [InlineData("a.")]
    [InlineData("a ")]
    [InlineData("dir/nul.txt")]
    [InlineData("e\u0301")]
    public void PortablePathRefusesEachBadForm(string path)
    {
        Assert.Throws<DoATaskWorkspaceApplyProtocolException>(() => DoATaskWorkspaceApplyProtocol.ValidatePortablePath(path));
    }

    static DoATaskWorkspaceNativeManifestEntry Entry(string path, string kind = "file") => new(path, kind, H, 1, false);

    [Fact]
    public void JournalTakesOnlyTheOperationsTheBrokerRecords()
    {
        const string Backup = ".welravik-do-a-task-attempt-1-1-modified-" + Guid;
        const string Moved = ".welravik-do-a-task-directory-" + Guid;
        // removed_directory carries two extra numbers here; the forged copy without them is
        // refused, so that kind needs them.
        DoATaskWorkspaceApplyJournalOperation[] recorded =
        [
            new("temporary", "src/.welravik-do-a-task-attempt-1-0-new-" + Guid, null!, null!, Entry("src/new.txt")),
            new("created_directory", "src", null!, null!, Entry("src", "directory")),
            new("added", "src/new.txt", null!, null!, Entry("src/new.txt")),
            new("modified", "a.txt", Backup, Entry("a.txt"), Entry("a.txt")),
            new("deleted", "old.txt", Backup, Entry("old.txt"), null!),
            new("removed_directory", "gone", Moved, Entry("gone", "directory"), null!, 7, 9),
        ];
        foreach (var operation in recorded) DoATaskWorkspaceApplyJournal.ValidateOperation(operation);
        // Each forged operation differs from a recorded one in one part. The differences are a
        // temporary path that is not an artifact name, a malformed artifact name, a non-artifact
        // backup, an entry whose path differs from the operation path, a ".." path, a
        // removed_directory missing its numbers, and an unknown kind.
        DoATaskWorkspaceApplyJournalOperation[] forged =
        [
            new("temporary", "src/tmp", null!, null!, Entry("src/new.txt")),
            new("temporary", ".welravik-do-a-task-x", null!, null!, Entry("src/new.txt")),
            new("modified", "a.txt", "b.txt", Entry("a.txt"), Entry("a.txt")),
            new("added", "src/new.txt", null!, null!, Entry("a.txt")),
            new("deleted", "../old.txt", Backup, Entry("../old.txt"), null!),
            new("removed_directory", "gone", Moved, Entry("gone", "directory"), null!),
            new("renamed", "a.txt", null!, null!, Entry("a.txt")),
        ];
        foreach (var operation in forged)
            Assert.Throws<DoATaskWorkspaceApplyJournalException>(() => DoATaskWorkspaceApplyJournal.ValidateOperation(operation));
    }

    [Fact]
    public void BrokerRefusesAnExpiredApprovalBeforeTouchingTheWorkspace()
    {
        var line = Line("claim.perform_by", "\"2020-01-01T00:05:00.000Z\"");
        // claimed_at is moved back by the same amount so the command still decodes, leaving only
        // the expiry to fail in the broker.
        line = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(line).Replace("2030-01-01T00:00:00.000Z", "2020-01-01T00:00:00.000Z"));
        var began = false;
        var error = Assert.Throws<DoATaskWorkspaceApplyBrokerException>(() =>
            DoATaskWorkspaceApplyBroker.Apply(DoATaskWorkspaceApplyProtocol.Decode(line), _ => began = true));
        Assert.Equal("do_a_task_workspace_apply_broker_approval_expired", error.Message);
        Assert.False(began);
    }

    [Fact]
    public void MutationClockReportsOnce()
    {
        var reported = new List<string>();
        // The deadline is a minute ahead; the second BeforeMutation reports nothing more, and the
        // one report is the StartedAt value.
        var clock = new DoATaskWorkspaceMutationClock(DateTimeOffset.UtcNow.AddMinutes(1), reported.Add);
        clock.BeforeMutation();
        clock.BeforeMutation();
        Assert.Equal(clock.StartedAt, Assert.Single(reported));
    }

    [Fact]
    public void MutationClockRefusesAfterTheDeadline()
    {
        var reports = 0;
        // The deadline has already passed, so the report callback is never reached.
        var expired = new DoATaskWorkspaceMutationClock(DateTimeOffset.UtcNow.AddSeconds(-1), _ => reports++);
        var error = Assert.Throws<DoATaskWorkspaceApplyBrokerException>(expired.BeforeMutation);
        Assert.Equal("do_a_task_workspace_apply_broker_approval_expired", error.Message);
        Assert.Equal(0, reports);
        // The deadline passing while the start is reported still stops the apply.
        var late = new DoATaskWorkspaceMutationClock(DateTimeOffset.UtcNow.AddMilliseconds(50), _ => Thread.Sleep(100));
        Assert.Throws<DoATaskWorkspaceApplyBrokerException>(late.BeforeMutation);
        // Began stays false even though the start was reported.
        Assert.False(late.Began);
    }
}
