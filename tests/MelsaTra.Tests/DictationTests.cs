using System.Text.Json;
using static MelsaTra.Tests.TestJson;

namespace MelsaTra.Tests;

public class DictationTests
{
    private const string Text = "héllo";
    private const string TextSha = "3c48591d8d098a4538f5e013dfcf406e948eac4d3277b10bf614e295d6068179";
    private static readonly DateTimeOffset Now = new(2030, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private static readonly DateTimeOffset Deadline = Now.AddSeconds(5);

    private static readonly JsonElement Insert = Parse(
        "{'type':'perform_dictation_insert','protocol_version':'welravik-dictation-insert/v1','request_id':'d1'," +
        $"'text':'{Text}','text_sha256':'{TextSha}','text_utf8_bytes':6," +
        "'issued_at':'2030-01-01T00:00:00.000Z','perform_by':'2030-01-01T00:00:05.000Z'}");

    private sealed class Field
    {
        public string Value = "ab";
        public bool Eligible = true, SelectionSame = true;
    }

    /// <summary>Drives either coordinator over a fake field; results read "outcome:code".</summary>
    private sealed class Harness : IDictationInsertionPort<Field>
    {
        public DateTimeOffset Clock = Now;
        public bool Cancelled;
        public Field? Target = new();
        public Action<Harness> During = _ => { };
        public Func<Func<bool>, Func<bool>, DictationTerminalResult> Outcome = (_, _) => DictationTerminalResult.Inserted();
        public readonly List<string> Written = [], Results = [];
        private readonly DictationInsertionCoordinator<Field>? insertion;
        private readonly DictationPasteCoordinator? paste;

        public Harness(bool viaPaste)
        {
            if (viaPaste) paste = new((text, start, observe) => DispatchDirect(text, null!, start, observe), () => Clock, _ => Cancelled);
            else insertion = new(this, () => Clock, _ => Cancelled);
        }

        public void Perform(DateTimeOffset now)
        {
            insertion?.CaptureStopTarget("d1");
            Action<DictationTerminalResult, DateTimeOffset> done = (result, _) => Results.Add($"{result.Outcome}:{result.FailureCode}");
            if (insertion is not null) insertion.Perform(DictationInsertProtocol.Decode(Insert)!, now, done);
            else paste!.Perform(DictationInsertProtocol.Decode(Insert)!, now, done);
        }

        public void Discard() { insertion?.Discard("d1"); paste?.Discard("d1"); }
        public void Clear() { insertion?.Clear(); paste?.Clear(); }
        public Field CaptureTarget() => Target!;
        public string OriginalValue(Field target) => "ab";
        public string CurrentValue(Field target) => target.Value;
        public bool IsCurrentAndEligible(Field target) => target.Eligible;
        public bool StopSelectionUnchanged(Field target) => target.SelectionSame;

        public DictationTerminalResult DispatchDirect(string text, Field target, Func<bool> canStartMutation, Func<bool> canObserveResult)
        {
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
    [InlineData("issued_at", null)]
    public void InsertRequestIsRefusedUnlessItHoldsTogether(string path, string? value) =>
        Assert.Null(DictationInsertProtocol.Decode(With(Insert, path, value)));

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DictatedTextIsWrittenOnceAndReported(bool viaPaste)
    {
        var harness = new Harness(viaPaste);
        harness.Perform(Now);
        Assert.Equal([Text], harness.Written);
        Assert.Equal(["inserted:"], harness.Results);
    }

    [Theory]
    [InlineData(false, "duplicate", "failed:duplicate_request")]
    [InlineData(true, "duplicate", "failed:duplicate_request")]
    [InlineData(false, "late", "failed:perform_expired")]
    [InlineData(true, "late", "failed:perform_expired")]
    [InlineData(false, "cancelled", "no_destination:")]
    [InlineData(true, "cancelled", "no_destination:")]
    [InlineData(false, "uncaptured", "no_destination:")]
    [InlineData(false, "ineligible", "no_destination:")]
    [InlineData(false, "selection", "no_destination:")]
    [InlineData(false, "edited", "no_destination:")]
    public void NothingIsWrittenWhenTheRequestOrFieldIsNoLongerGood(bool viaPaste, string @case, string expected)
    {
        var harness = new Harness(viaPaste) { Cancelled = @case == "cancelled" };
        if (@case == "uncaptured") harness.Target = null;
        if (@case == "ineligible") harness.Target!.Eligible = false;
        if (@case == "selection") harness.Target!.SelectionSame = false;
        if (@case == "edited") harness.Target!.Value = "abc";
        if (@case == "duplicate")
        {
            harness.Perform(Now);
            harness.Written.Clear();
            harness.Results.Clear();
        }
        harness.Perform(@case == "late" ? Deadline.AddMilliseconds(-500) : Now);
        Assert.Empty(harness.Written);
        Assert.Equal([expected], harness.Results);
    }

    [Theory]
    [InlineData(false, "discarded", "uncertain:cancelled_after_direct_write")]
    [InlineData(false, "cleared", "uncertain:cancelled_after_direct_write")]
    [InlineData(true, "discarded", "uncertain:cancelled_after_paste_dispatch")]
    [InlineData(true, "cleared", "uncertain:cancelled_after_paste_dispatch")]
    [InlineData(true, "throws", "failed:paste_dispatch_failed")]
    [InlineData(false, "past_deadline", null)]
    [InlineData(true, "past_deadline", null)]
    public void WriteThatLosesItsRequestIsNotReportedAsInserted(bool viaPaste, string @case, string? expected)
    {
        var harness = new Harness(viaPaste);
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

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void MutationMayStartOnlyWhileItsResultCanStillBeReported(bool viaPaste)
    {
        var seen = new List<(bool, bool)>();
        var harness = new Harness(viaPaste);
        harness.Outcome = (canStartMutation, canObserveResult) =>
        {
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
}
