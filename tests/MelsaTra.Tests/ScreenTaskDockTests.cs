/*
 * Tests ScreenTaskDockProtocol, which parses the host's show, hide and recapture commands for the
 * dock, and ScreenTaskDockAction, which builds the reply sent back. Parsers are strict: each field
 * is checked for type and value, unknown keys are refused, and a refused parse leaves the out
 * value null. Replies that break their own rules throw instead of being sent.
 */
using static MelsaTra.Tests.TestJson;

namespace MelsaTra.Tests;

public class ScreenTaskDockTests
{
    /// <summary>
    /// One valid show command with a single candidate; the negative rows edit this object one path
    /// at a time.
    /// </summary>
    private static readonly System.Text.Json.JsonElement Show = Parse(
        "{'type':'show_screen_task_dock','request_id':'r1','screen_id':2,'phase':'proposed'," +
        "'scope_label':'Window','app_label':'Slack','message':'Pick one','candidates':[" +
        "{'candidate_id':'c1','objective':'Sum up','why_now':'Unread','effect_class':'read_only'," +
        "'estimated_time_class':'short','estimated_cost_class':'low','missing_decisions':['Which channel']}]}");

    [Fact]
    public void ShowCommandParsesIntoTheDockCommand()
    {
        Assert.True(ScreenTaskDockProtocol.TryParseShow(Show, out var command));
        Assert.Equal(("r1", 2, "proposed", "Window", "Slack", "Pick one"),
            (command!.RequestId, command.ScreenId, command.Phase, command.ScopeLabel, command.AppLabel, command.Message));
        var candidate = Assert.Single(command.Candidates);
        Assert.Equal(("c1", "Sum up", "Unread", "read_only", "short", "low"),
            (candidate.CandidateId, candidate.Objective, candidate.WhyNow, candidate.EffectClass,
                candidate.EstimatedTimeClass, candidate.EstimatedCostClass));
        Assert.Equal(["Which channel"], candidate.MissingDecisions);
        // A null message is accepted and comes through as a null Message, while a whitespace-only
        // message is refused in the rows below.
        Assert.True(ScreenTaskDockProtocol.TryParseShow(With(Show, "message", null), out command));
        Assert.Null(command!.Message);
    }

    /// <summary>
    /// Refused rows: a string, out-of-range (65) or fractional screen id; wrongly cased phase;
    /// blank message; unknown key; null app label; four candidates; unknown effect class; a
    /// non-string missing decision; and a null why_now.
    /// </summary>
    [Theory]
    [InlineData("screen_id", "'2'")]
    [InlineData("screen_id", "65")]
    [InlineData("screen_id", "2.5")]
    [InlineData("phase", "'Proposed'")]
    [InlineData("message", "'  '")]
    [InlineData("extra", "1")]
    [InlineData("app_label", null)]
    [InlineData("candidates", "[{},{},{},{}]")]
    [InlineData("candidates.0.effect_class", "'write'")]
    [InlineData("candidates.0.missing_decisions", "[1]")]
    [InlineData("candidates.0.why_now", null)]
    public void ShowRefusesABadField(string path, string? value)
    {
        Assert.False(ScreenTaskDockProtocol.TryParseShow(With(Show, path, value), out var command));
        Assert.Null(command);
    }

    [Fact]
    public void HideTakesOnlyTheRequestId()
    {
        // A hide command carries only the request id; a blank id or an extra key is refused.
        Assert.True(ScreenTaskDockProtocol.TryParseHide(Parse("{'type':'hide_screen_task_dock','request_id':'r1'}"), out var id));
        Assert.Equal("r1", id);
        Assert.False(ScreenTaskDockProtocol.TryParseHide(Parse("{'type':'hide_screen_task_dock','request_id':' '}"), out _));
        Assert.False(ScreenTaskDockProtocol.TryParseHide(Parse("{'type':'hide_screen_task_dock','request_id':'r1','x':1}"), out _));
    }

    /// <summary>
    /// The closing brace is left off so each test can append optional flags before closing the
    /// object.
    /// </summary>
    private const string Recapture =
        "{'type':'recapture_screen_task','request_id':'r1','challenge_id':'ch','expected_bundle_id':'slack.exe'," +
        "'expected_window_ref':'w'";

    [Fact]
    public void RecaptureCarriesTheRequestedCaptureKind()
    {
        // The last two arguments of the record are the local OCR flag and the visual capture flag.
        Assert.True(ScreenTaskDockProtocol.TryParseRecapture(Parse(Recapture + ",'local_ocr_required':true}"), out var command));
        Assert.Equal(new ScreenTaskRecaptureCommand("r1", "ch", "slack.exe", "w", true, false), command);
        Assert.True(ScreenTaskDockProtocol.TryParseRecapture(Parse(Recapture + "}"), out command));
        Assert.False(command!.LocalOcrRequired || command.VisualCaptureRequired);
        // A numeric challenge id is refused even though every other field is valid.
        Assert.False(ScreenTaskDockProtocol.TryParseRecapture(With(Parse(Recapture + "}"), "challenge_id", "7"), out _));
    }

    [Theory]
    [InlineData(",'local_ocr_required':true,'visual_capture_required':true}")]
    [InlineData(",'local_ocr_required':false}")]
    public void RecaptureRefusesFlagsThatAreNotOneTrue(string tail)
    {
        // Both flags at true, or a lone flag sent as false, is refused; leaving both flags out is
        // accepted, as shown above.
        Assert.False(ScreenTaskDockProtocol.TryParseRecapture(Parse(Recapture + tail), out _));
    }

    [Fact]
    public void ActionCarriesOnlyTheKeysOfItsKind()
    {
        // A select action with a candidate and an objective override gives five keys, one for each
        // value set.
        Assert.Equal(
            new Dictionary<string, object?>
            {
                ["type"] = "screen_task_action", ["request_id"] = "r1", ["action"] = "select",
                ["candidate_id"] = "c1", ["objective_override"] = "Shorter"
            },
            new ScreenTaskDockAction("r1", "select", "c1", "Shorter").ToWireObject());
        // A dismiss action with no candidate or objective gives only type, request_id and action.
        Assert.Equal(3, new ScreenTaskDockAction("r1", "dismiss").ToWireObject().Count);
    }

    [Theory]
    [InlineData("r1", "select", null, null)]
    [InlineData("r1", "select", "c1", " ")]
    [InlineData("r1", "instruct", "c1", "Do it")]
    [InlineData("r1", "instruct", null, null)]
    [InlineData("r1", "review", null, "x")]
    [InlineData("r1", "Dismiss", null, null)]
    [InlineData(" ", "cancel", null, null)]
    public void ActionThrowsRatherThanSendAMalformedReply(string requestId, string action, string? candidate, string? objective)
    {
        // The rows show what throws: select without a candidate or with a blank objective,
        // instruct with or without a candidate, review with an objective, a capitalised action
        // name, and a blank request id.
        Assert.Throws<InvalidOperationException>(() =>
            new ScreenTaskDockAction(requestId, action, candidate, objective).ToWireObject());
    }
}
