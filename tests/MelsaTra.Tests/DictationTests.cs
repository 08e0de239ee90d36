/*
 * Tests the dictation insert path. It checks strict decoding of a perform_dictation_insert
 * command, and the paste coordinator that writes the text once and reports one terminal result.
 * The coordinator refuses duplicate, late or cancelled requests before writing, and does not
 * report an insert when the request is lost while the write is in flight. The Harness gives the
 * coordinator a clock, a cancellation flag and a dispatch hook that the tests control. A last test
 * covers the voice-input session lifecycle and the HUD rule for late recording states.
 */
using System.Text.Json;
using static MelsaTra.Tests.TestJson;

namespace MelsaTra.Tests;

public class DictationTests
{
    private const string Text = "héllo";
    /// <summary>
    /// Lower-case hex digest that the command carries for Text; the upper-case form of the same
    /// digest is refused below.
    /// </summary>
    private const string TextSha = "3c48591d8d098a4538f5e013dfcf406e948eac4d3277b10bf614e295d6068179";
    private static readonly DateTimeOffset Now = new(2030, 1, 1, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The deadline is five seconds after Now and matches perform_by in Insert.
    /// </summary>
    private static readonly DateTimeOffset Deadline = Now.AddSeconds(5);

    /// <summary>
    /// text_utf8_bytes is 6 because "é" takes two bytes in UTF-8 and the other four letters take
    /// one each.
    /// </summary>
    private static readonly JsonElement Insert = Parse(
        "{'type':'perform_dictation_insert','protocol_version':'welravik-dictation-insert/v1','request_id':'d1'," +
        $"'text':'{Text}','text_sha256':'{TextSha}','text_utf8_bytes':6," +
        "'issued_at':'2030-01-01T00:00:00.000Z','perform_by':'2030-01-01T00:00:05.000Z'}");

    /// <summary>Drives the paste coordinator as the helper joins it; results read "outcome:code".</summary>
    private sealed class Harness
    {
        /// <summary>
        /// The coordinator reads time through a lambda over this field, so a test can move the
        /// clock in the middle of a dispatch.
        /// </summary>
        public DateTimeOffset Clock = Now;
        /// <summary>
        /// The coordinator's cancellation check ignores the request id it is given and returns this
        /// flag.
        /// </summary>
        public bool Cancelled;
        /// <summary>
        /// Runs inside the dispatch after the text is recorded, so a test can discard, clear, throw
        /// or advance the clock while the paste is in flight.
        /// </summary>
        public Action<Harness> During = _ => { };
        /// <summary>
        /// Receives the two gate functions that the coordinator hands to the dispatch; the default
        /// reports success without calling them.
        /// </summary>
        public Func<Func<bool>, Func<bool>, DictationTerminalResult> Outcome = (_, _) => DictationTerminalResult.Inserted();
        public readonly List<string> Written = [], Results = [];
        private readonly DictationPasteCoordinator paste;

        public Harness() => paste = new(Dispatch, () => Clock, _ => Cancelled);

        /// <summary>
        /// Each result is recorded as "outcome:code", and a missing failure code leaves nothing
        /// after the colon, as in "inserted:".
        /// </summary>
        public void Perform(DateTimeOffset now) =>
            paste.Perform(DictationInsertProtocol.Decode(Insert)!, now, (result, _) => Results.Add($"{result.Outcome}:{result.FailureCode}"));

        public void Discard() => paste.Discard("d1");
        public void Clear() => paste.Clear();

        private DictationTerminalResult Dispatch(string text, Func<bool> canStartMutation, Func<bool> canObserveResult)
        {
            // The text is recorded before During runs, so the "throws" case still shows a write.
            Written.Add(text);
            During(this);
            return Outcome(canStartMutation, canObserveResult);
        }
    }

    [Fact]
    public void InsertRequestDecodesWithItsDeadline() =>
        Assert.Equal(
            new PerformDictationInsertCommand("welravik-dictation-insert/v1", "d1", Text, TextSha, 6,
                "2030-01-01T00:00:00.000Z", "2030-01-01T00:00:05.000Z", Deadline),
            DictationInsertProtocol.Decode(Insert));

    [Theory]
    [InlineData("text_utf8_bytes", "'6'")]
    [InlineData("text_utf8_bytes", "5")]
    [InlineData("text_sha256", "'3C48591D8D098A4538F5E013DFCF406E948EAC4D3277B10BF614E295D6068179'")]
    [InlineData("request_id", "'\\u3000\\u00a0'")]
    [InlineData("perform_by", "'2030-01-01T00:00:00.000Z'")]
    [InlineData("issued_at", "'2030-01-01T00:00:00Z'")]
    [InlineData("protocol_version", "'welravik-dictation-insert/v2'")]
    [InlineData("type", "'perform_final_paste'")]
    [InlineData("extra", "1")]
    public void InsertRequestIsRefusedUnlessItHoldsTogether(string path, string? value) =>
        Assert.Null(DictationInsertProtocol.Decode(With(Insert, path, value)));

    [Fact]
    public void DictatedTextIsWrittenOnceAndReported()
    {
        var harness = new Harness();
        harness.Perform(Now);
        Assert.Equal([Text], harness.Written);
        Assert.Equal(["inserted:"], harness.Results);
    }

    [Theory]
    [InlineData("duplicate", "failed:duplicate_request")]
    [InlineData("late", "failed:perform_expired")]
    [InlineData("cancelled", "no_destination:")]
    public void NothingIsWrittenWhenTheRequestIsNoLongerGood(string @case, string expected)
    {
        var harness = new Harness { Cancelled = @case == "cancelled" };
        // Running once first makes the checked Perform a second use of request id "d1".
        if (@case == "duplicate")
        {
            harness.Perform(Now);
            harness.Written.Clear();
            harness.Results.Clear();
        }
        // A start 500 ms before the deadline is still refused, so the coordinator needs a larger
        // margin than that to begin.
        harness.Perform(@case == "late" ? Deadline.AddMilliseconds(-500) : Now);
        Assert.Empty(harness.Written);
        Assert.Equal([expected], harness.Results);
    }

    [Theory]
    [InlineData("discarded", "uncertain:cancelled_after_paste_dispatch")]
    [InlineData("cleared", "uncertain:cancelled_after_paste_dispatch")]
    [InlineData("throws", "failed:paste_dispatch_failed")]
    [InlineData("past_deadline", null)]
    public void WriteThatLosesItsRequestIsNotReportedAsInserted(string @case, string? expected)
    {
        var harness = new Harness();
        harness.During = @case switch
        {
            "discarded" => h => h.Discard(),
            "cleared" => h => h.Clear(),
            "throws" => _ => throw new InvalidOperationException(),
            _ => h => h.Clock = Deadline
        };
        harness.Perform(Now);
        Assert.Equal([Text], harness.Written);
        Assert.Equal(expected is null ? [] : [expected], harness.Results);
    }

    [Fact]
    public void MutationMayStartOnlyWhileItsResultCanStillBeReported()
    {
        var seen = new List<(bool, bool)>();
        var harness = new Harness();
        harness.Outcome = (canStartMutation, canObserveResult) =>
        {
            // With 600 ms left, both the write and the report are allowed; with 300 ms left, only
            // the report is allowed; at the deadline, neither is.
            foreach (var remaining in new[] { 600, 300, 0 })
            {
                harness.Clock = Deadline.AddMilliseconds(-remaining);
                seen.Add((canStartMutation(), canObserveResult()));
            }
            return DictationTerminalResult.Inserted();
        };
        harness.Perform(Now);
        Assert.Equal([(true, true), (false, true), (false, false)], seen);
    }

    // As ToggleVoiceInput drives it: the first press starts a session, the second stops recording
    // but keeps the session, so a late "recording" state for that request is ignored; a cancel
    // ends the session and the next press starts afresh.
    [Fact]
    public void VoiceInputSessionStartsStopsAndCancels()
    {
        var session = new VoiceInputSessionLifecycle();
        Assert.True(session.Start());
        Assert.False(session.Start());
        // While the session is recording, a recording state for the same request is not ignored.
        Assert.False(DictationHudState.ShouldIgnoreRecording("v1", session.IsActive, session.IsRecording, "v1"));
        session.FinalizeSession();
        // After FinalizeSession the session stays active but stops recording, so a late recording
        // state for the same request is ignored, while one for another request is not.
        Assert.True(DictationHudState.ShouldIgnoreRecording("v1", session.IsActive, session.IsRecording, "v1"));
        Assert.False(DictationHudState.ShouldIgnoreRecording("v1", session.IsActive, session.IsRecording, "v2"));
        // Cancel succeeds only once, and afterwards nothing is ignored, so the next Start opens a
        // new session.
        Assert.True(session.Cancel());
        Assert.False(session.Cancel());
        Assert.False(DictationHudState.ShouldIgnoreRecording("v1", session.IsActive, session.IsRecording, "v1"));
        Assert.True(session.Start());
    }
}
