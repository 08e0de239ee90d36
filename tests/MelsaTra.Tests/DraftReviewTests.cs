/*
 * Tests reading a draft_done command into a review of three candidate drafts, where the whole
 * review is refused if any field breaks a rule. It also tests reading a draft_review_commit, and
 * an interaction state that keeps each draft's edits, switches selection and approves a trimmed
 * text within a length limit.
 */
using System.Text.Json;
using static MelsaTra.Tests.TestJson;

namespace MelsaTra.Tests;

public class DraftReviewTests
{
    /// <summary>A draft_done command; compact drafts carry the fast contract and no explanations.</summary>
    private static JsonElement Done(bool compact = false)
    {
        // Empty lists are accepted only with the fast contract; a full review with empty drivers
        // is refused below.
        var lists = compact ? "'drivers':[],'thinking':[],'voice':[]" : "'drivers':['Tone'],'thinking':['Why'],'voice':['Warm']";
        // The padded text " Reply n " is read back trimmed, and the top-level candidates list must
        // match those trimmed texts.
        string Candidate(int index) =>
            $"{{'candidate_id':'c{index}','label':'Label{index}','text':' Reply {index} ','decision':'Say yes',{lists},'conditions':[]}}";
        return Parse(
            "{'type':'draft_done','request_id':'r1','candidates':['Reply 1','Reply 2','Reply 3'],'review':{'cycle_id':'cy1'," +
            (compact ? "'fast_draft_contract':'welravik-draft-fast/v1'," : "") +
            $"'candidate_set_version':2,'situation_summary':'Ann asks','candidates':[{Candidate(1)},{Candidate(2)},{Candidate(3)}]}}}}");
    }

    private static DraftReviewModel Review()
    {
        Assert.True(DraftReviewModel.TryFromCommand(Done(), out var review));
        return review!;
    }

    [Fact]
    public void ReviewOfThreeDraftsIsReadFromTheDoneCommand()
    {
        var review = Review();
        Assert.Equal(("cy1", 2, "Ann asks"), (review.CycleId, review.CandidateSetVersion, review.SituationSummary));
        Assert.Equal(["c1", "c2", "c3"], review.Candidates.Select(candidate => candidate.CandidateId));
        var first = review.Candidates[0];
        Assert.Equal(("Label1", "Reply 1", "Say yes", "Tone", "Why", "Warm"),
            (first.Label, first.Text, first.Decision, first.Drivers.Single(), first.Thinking.Single(), first.Voice.Single()));
        Assert.Empty(first.Conditions);
        Assert.True(DraftReviewModel.TryFromCommand(Done(compact: true), out var compact));
        Assert.Empty(compact!.Candidates[2].Drivers);
    }

    /// <summary>
    /// The cases cover a non-integer or zero version, a blank cycle id, a missing summary, a
    /// candidate given as a plain string, a mismatched top-level text, the labels "label1" and "Two
    /// words", a duplicate id, empty drivers in a full review, five voice items, a non-string
    /// thinking item, missing conditions, and a fast contract on a full review or in an unknown
    /// version.
    /// </summary>
    [Theory]
    [InlineData("review.candidate_set_version", "'2'")]
    [InlineData("review.candidate_set_version", "0")]
    [InlineData("review.cycle_id", "' '")]
    [InlineData("review.situation_summary", null)]
    [InlineData("review.candidates.2", "'Reply 3'")]
    [InlineData("candidates.1", "'Reply two'")]
    [InlineData("review.candidates.1.label", "'label1'")]
    [InlineData("review.candidates.1.label", "'Two words'")]
    [InlineData("review.candidates.2.candidate_id", "'c1'")]
    [InlineData("review.candidates.0.drivers", "[]")]
    [InlineData("review.candidates.0.voice", "['a','b','c','d','e']")]
    [InlineData("review.candidates.0.thinking", "[3]")]
    [InlineData("review.candidates.0.conditions", null)]
    [InlineData("review.fast_draft_contract", "'welravik-draft-fast/v1'")]
    [InlineData("review.fast_draft_contract", "'welravik-draft-fast/v2'")]
    public void ReviewIsRefusedWholeWhenAnyPartBreaksARule(string path, string? value)
    {
        Assert.False(DraftReviewModel.TryFromCommand(With(Done(), path, value), out var review));
        // On refusal, the out review is null rather than partly filled.
        Assert.Null(review);
    }

    [Fact]
    public void LongDraftTextIsRefused() =>
        Assert.False(DraftReviewModel.TryFromCommand(
            With(With(Done(), "review.candidates.0.text", $"'{new string('x', 401)}'"), "candidates.0", $"'{new string('x', 401)}'"), out _));

    /// <summary>
    /// final_text is padded, and the commit returns it trimmed.
    /// </summary>
    private static readonly JsonElement Commit = Parse(
        "{'type':'draft_review_commit','request_id':'r1','cycle_id':'cy1','candidate_id':'c2','final_text':'  Yes, see you. '," +
        "'paste_token':'tok'}");

    [Fact]
    public void CommitNamesTheApprovedDraft()
    {
        Assert.True(DraftReviewModel.TryCommit(Commit, out var requestId, out var cycleId, out var candidateId, out var text, out var token));
        Assert.Equal(("r1", "cy1", "c2", "Yes, see you.", "tok"), (requestId, cycleId, candidateId, text, token));
        // 400 characters are accepted and 401 refused.
        Assert.True(DraftReviewModel.TryCommit(With(Commit, "final_text", $"'{new string('x', 400)}'"), out _, out _, out _, out _, out _));
        Assert.False(DraftReviewModel.TryCommit(With(Commit, "final_text", $"'{new string('x', 401)}'"), out _, out _, out _, out _, out _));
    }

    [Theory]
    [InlineData("final_text", "'  '")]
    [InlineData("final_text", "7")]
    [InlineData("paste_token", null)]
    public void CommitIsRefusedWithABlankWrongOrMissingField(string path, string? value)
    {
        Assert.False(DraftReviewModel.TryCommit(With(Commit, path, value), out var requestId, out _, out _, out var text, out _));
        // On refusal the out strings are empty, not null.
        Assert.Equal(("", ""), (requestId, text));
    }

    [Fact]
    public void EachDraftKeepsItsOwnEditsUntilApproval()
    {
        var review = Review();
        var state = new DraftReviewInteractionState();
        // An unknown id is refused, and approval needs a selected draft.
        Assert.False(state.Select(review, "c9"));
        Assert.False(state.TryApproval(review, 400, out _, out _));
        Assert.True(state.Select(review, "c1"));
        state.BeginEditing();
        Assert.True(state.IsEditing);
        state.UpdateSelectedText("Reply 1, edited");
        // Switching to c2 saves the editor text for c1 over its last update; c2 starts from its
        // own text and editing ends.
        Assert.True(state.Select(review, "c2", currentEditorText: "Reply 1, typed"));
        Assert.Equal(("c2", "Reply 2", false), (state.SelectedCandidateId, state.EditedText, state.IsEditing));
        Assert.True(state.Select(review, "c1"));
        Assert.Equal("Reply 1, typed", state.EditedText);

        state.UpdateSelectedText("  Short  ");
        // "  Short  " trims to 5 characters, so a limit of 4 refuses it and a limit of 5 accepts
        // it; approval also stores the trimmed text.
        Assert.False(state.TryApproval(review, 4, out _, out _));
        Assert.True(state.TryApproval(review, 5, out var candidateId, out var finalText));
        Assert.Equal(("c1", "Short", "Short"), (candidateId, finalText, state.EditedText));
        // Approval fails once the review no longer contains the selected c1.
        Assert.False(state.TryApproval(review with { Candidates = review.Candidates.Skip(1).ToList() }, 400, out _, out _));

        // Reset drops the saved edits, so c1 shows its original text again.
        state.Reset();
        Assert.True(state.Select(review, "c1"));
        Assert.Equal("Reply 1", state.EditedText);
    }
}
