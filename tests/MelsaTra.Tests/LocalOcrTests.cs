/*
 * Tests ActiveWindowLocalOcrProtocol from the host's grant to the event the helper emits. Each
 * grant is built from a window observation made with the WorkspaceObservationTests helpers, so its
 * scope and surface values agree with that observation. The tests cover four steps in order:
 * TryParse turns the grant into a command, ValidateFreshSemanticObservation compares a fresh tree
 * against that command, BuildObservation turns recognised text blocks into an OCR observation, and
 * SuccessEvent or FailureEvent writes the reply. Negative cases edit one JSON path with With and
 * expect a refusal.
 */
using System.Text.Json;
using static MelsaTra.Tests.TestJson;
using static MelsaTra.Tests.WorkspaceObservationTests;

namespace MelsaTra.Tests;

public class LocalOcrTests
{
    /// <summary>
    /// Two elements, "a" at its default place and "b" at x 200; a fresh Observe(Tree) therefore
    /// shows the same window the grant was made for.
    /// </summary>
    private static readonly WindowsObservationElement[] Tree = [El("a"), El("b", x: 200)];

    /// <summary>
    /// The grant as the host sends it: for a window observation the helper sent, which comes back
    /// embedded as JSON.
    /// </summary>
    private static JsonElement Grant(DateTimeOffset expiresAt)
    {
        // The grant repeats the observation's app id, window ref, surface id, version, bounds and
        // fingerprint at top level and embeds the whole observation, so any one edit below makes
        // the two disagree.
        var source = Observe(Tree)!;
        var scope = D(source["scope"]);
        var surface = Surface(source);
        // granted_at is set five minutes before expires_at, and both go through
        // FinalPasteProtocol.FormatTimestamp so they have the millisecond "Z" form the parser
        // accepts.
        return Of(new Dictionary<string, object?>
        {
            ["type"] = "capture_screen_task_local_ocr", ["request_id"] = "ocr-1", ["grant_id"] = "g1",
            ["app_id"] = scope["appId"], ["process_id"] = surface["processId"], ["window_ref"] = scope["windowRef"],
            ["surface_id"] = surface["surfaceId"], ["surface_version"] = surface["version"],
            ["surface_bounds"] = surface["bounds"], ["title_label"] = "General",
            ["source_observation_fingerprint"] = source["observationFingerprint"],
            ["source_secure_fields_removed"] = 0,
            ["granted_at"] = FinalPasteProtocol.FormatTimestamp(expiresAt.AddMinutes(-5)),
            ["expires_at"] = FinalPasteProtocol.FormatTimestamp(expiresAt),
            ["source_observation"] = source
        });
    }

    /// <summary>
    /// Expiry is measured from the real clock, so the grant is made to run out five minutes after
    /// now and parsed for the "windows" platform.
    /// </summary>
    private static ActiveWindowLocalOcrCommand Command()
    {
        Assert.True(ActiveWindowLocalOcrProtocol.TryParse(Grant(DateTimeOffset.UtcNow.AddMinutes(5)), "windows", out var command));
        return command!;
    }

    [Fact]
    public void GrantedWindowIsRecognisedIntoAnOcrObservationEvent()
    {
        var command = Command();
        var source = Observe(Tree)!;
        Assert.Equal(("ocr-1", "g1", "slack.exe", 4242, "General", 0),
            (command.RequestId, command.GrantId, command.AppId, command.ProcessId, command.TitleLabel, command.SourceSecureFieldsRemoved));
        Assert.Equal((D(source["scope"])["windowRef"], Surface(source)["surfaceId"], Surface(source)["version"]),
            (command.WindowRef, command.SurfaceId, command.SurfaceVersion));
        // The 800 by 600 bounds at the origin come from the surface of the source observation, not
        // from the grant's own fields.
        Assert.Equal(new WindowsObservationBounds(0, 0, 800, 600), command.SurfaceBounds);

        Assert.True(ActiveWindowLocalOcrProtocol.ValidateFreshSemanticObservation(command, Observe(Tree)!, out var failure));
        Assert.Null(failure);

        // The second block starts at x 790 and is 100 wide, so it reaches x 890, past the 800-wide
        // surface; only "Hello world" comes back as an element.
        var observation = ActiveWindowLocalOcrProtocol.BuildObservation(command,
            [new("Hello world", new(10, 20, 100, 30), 0.7), new("Outside", new(790, 20, 100, 30), 0.7)], At)!;
        var element = Assert.Single(Elements(observation));
        Assert.Equal(("ocr", "Text", "Hello world", 0.7), (element["source"], element["role"], element["text"], element["confidence"]));
        Assert.Equal(command.WindowRef, D(observation["scope"])["windowRef"]);
        Assert.Equal((command.SurfaceId, "General"), (Surface(observation)["surfaceId"], Surface(observation)["titleLabel"]));
        Assert.Equal(false, D(observation["security"])["rawPixelsUploaded"]);

        // The events as the host reads them off stdout.
        Assert.StartsWith(
            """{"type":"screen_task_local_ocr_captured","request_id":"ocr-1","grant_id":"g1","status":"captured","workspace_observation":{""",
            JsonSerializer.Serialize(ActiveWindowLocalOcrProtocol.SuccessEvent(command, observation)));
        // A failure event carries status "rejected" and a failure_code, and has no
        // workspace_observation key.
        Assert.Equal(
            """{"type":"screen_task_local_ocr_captured","request_id":"ocr-1","grant_id":"g1","status":"rejected","failure_code":"window_changed"}""",
            JsonSerializer.Serialize(ActiveWindowLocalOcrProtocol.FailureEvent("ocr-1", "g1", "window_changed")));
    }

    /// <summary>
    /// Each row breaks one rule: a string or zero process id, a missing grant id, a blank title, an
    /// uppercase fingerprint, granted_at after expiry, a timestamp without milliseconds, zero
    /// width, bounds that no longer match the observation, a disagreeing secure-field count, an
    /// observation sent as a string, or an embedded observation whose platform, window ref, process
    /// id or version differs.
    /// </summary>
    [Theory]
    [InlineData("process_id", "'4242'")]
    [InlineData("process_id", "0")]
    [InlineData("grant_id", null)]
    [InlineData("title_label", "'  '")]
    [InlineData("source_observation_fingerprint", "'ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789'")]
    [InlineData("granted_at", "'2099-01-01T00:00:00.000Z'")]
    [InlineData("expires_at", "'2099-01-01T00:00:00Z'")]
    [InlineData("surface_bounds.width", "0")]
    [InlineData("surface_bounds.x", "1")]
    [InlineData("surface_bounds.y", "'0'")]
    [InlineData("source_secure_fields_removed", "1")]
    [InlineData("source_observation", "'{}'")]
    [InlineData("source_observation.executionOs", "'macos'")]
    [InlineData("source_observation.scope.windowRef", "'other'")]
    [InlineData("source_observation.surfaces.0.processId", "7")]
    [InlineData("source_observation.surfaces.0.version", "'v2'")]
    public void GrantIsRefusedUnlessItAgreesWithItsObservation(string path, string? value)
    {
        var grant = Grant(DateTimeOffset.UtcNow.AddMinutes(5));
        Assert.True(ActiveWindowLocalOcrProtocol.TryParse(grant, "windows", out _));
        // The unedited grant parsed on the line before, so a refusal here comes from the single
        // edit, and the out command is null on refusal.
        Assert.False(ActiveWindowLocalOcrProtocol.TryParse(With(grant, path, value), "windows", out var command));
        Assert.Null(command);
    }

    [Fact]
    public void GrantFromAnotherPlatformIsRefused() =>
        Assert.False(ActiveWindowLocalOcrProtocol.TryParse(Grant(DateTimeOffset.UtcNow.AddMinutes(5)), "macos", out _));

    /// <summary>
    /// A different app id or process id reports app_changed; changed element text or a surface
    /// moved by x 5 reports window_changed.
    /// </summary>
    [Theory]
    [InlineData("discord.exe", 4242, "Hello", 0, "app_changed")]
    [InlineData("slack.exe", 4243, "Hello", 0, "app_changed")]
    [InlineData("slack.exe", 4242, "Edited", 0, "window_changed")]
    [InlineData("slack.exe", 4242, "Hello", 5, "window_changed")]
    public void FreshTreeMustStillShowTheGrantedWindow(string appId, int pid, string text, double x, string code)
    {
        var fresh = Observe([El("a", text), El("b", x: 200)], appId, pid, x)!;
        Assert.False(ActiveWindowLocalOcrProtocol.ValidateFreshSemanticObservation(Command(), fresh, out var failure));
        Assert.Equal(code, failure);
    }

    [Fact]
    public void ExpiredGrantIsRefusedFirst()
    {
        // The fresh tree also comes from another app, yet the code is grant_expired, so expiry is
        // checked before the app.
        var expired = Command() with { ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(-1) };
        Assert.False(ActiveWindowLocalOcrProtocol.ValidateFreshSemanticObservation(
            expired, Observe(Tree, "discord.exe")!, out var failure));
        Assert.Equal("grant_expired", failure);
    }

    [Fact]
    public void NoObservationWhenNoBlockSurvives()
    {
        Assert.Null(ActiveWindowLocalOcrProtocol.BuildObservation(Command(), [], At));
        // Each block is dropped for its own reason (negative x, NaN confidence, width 1), which
        // leaves none, so the result is null just as for an empty list.
        Assert.Null(ActiveWindowLocalOcrProtocol.BuildObservation(Command(),
            [new("Off", new(-5, 0, 50, 20), 0.7), new("Bad", new(10, 20, 50, 20), double.NaN), new("Tiny", new(10, 20, 1, 20), 0.7)], At));
    }
}
