/*
 * Validates a JSON draft review command into a model of exactly three candidates, and tracks which
 * candidate the user has selected and how they have edited it. TryFromCommand builds the
 * DraftReviewModel that DraftReviewInteractionState.Select and TryApproval look candidates up in.
 * TryCommit separately pulls the fields of a commit command. Every parsed string is trimmed and
 * length-bounded, and one bad field rejects the whole command. DraftReviewDestinationGate runs an
 * action only while it has not been invalidated and the caller reports the destination as current.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MelsaTra;

internal sealed class DraftReviewInteractionState
{
    /// <summary>
    /// In-progress text per candidate id, so switching away and back restores edits rather than the
    /// candidate's original text; cleared only by Reset.
    /// </summary>
    private readonly Dictionary<string, string> editBuffers = new(StringComparer.Ordinal);

    internal string? SelectedCandidateId { get; private set; }
    internal string EditedText { get; private set; } = "";
    internal bool IsEditing { get; private set; }

    internal void Reset()
    {
        SelectedCandidateId = null;
        EditedText = "";
        editBuffers.Clear();
        IsEditing = false;
    }

    /// <summary>
    /// Saves the outgoing candidate's text before switching, preferring currentEditorText over
    /// EditedText so editor text not yet pushed through UpdateSelectedText is kept. Returns false
    /// with state untouched when the id is not in review. Example: select A, edit to "x", select B,
    /// select A again, and EditedText is "x".
    /// </summary>
    internal bool Select(
        DraftReviewModel review,
        string candidateId,
        string? currentEditorText = null)
    {
        var candidate = review.Candidates.FirstOrDefault(item => item.CandidateId == candidateId);
        if (candidate is null) return false;
        if (SelectedCandidateId is not null) editBuffers[SelectedCandidateId] = currentEditorText ?? EditedText;
        SelectedCandidateId = candidate.CandidateId;
        EditedText = editBuffers.TryGetValue(candidate.CandidateId, out var buffered)
            ? buffered
            : candidate.Text;
        // Seeds the buffer so a candidate viewed but never edited still has an entry.
        editBuffers[candidate.CandidateId] = EditedText;
        IsEditing = false;
        return true;
    }

    internal void UpdateSelectedText(string value)
    {
        EditedText = value;
        // With nothing selected, EditedText changes but nothing is buffered.
        if (SelectedCandidateId is not null) editBuffers[SelectedCandidateId] = value;
    }

    internal void BeginEditing()
    {
        if (SelectedCandidateId is null) return;
        IsEditing = true;
    }

    internal void EndEditing()
    {
        IsEditing = false;
    }

    /// <summary>
    /// Succeeds only if the selection is still in review and the trimmed text has 1 to
    /// maxCharacters characters. On failure both outs are empty and state is unchanged. On success
    /// the trimmed text replaces both the buffer and EditedText, and editing ends.
    /// </summary>
    internal bool TryApproval(
        DraftReviewModel review,
        int maxCharacters,
        out string candidateId,
        out string finalText)
    {
        candidateId = "";
        finalText = "";
        if (SelectedCandidateId is null ||
            !review.Candidates.Any(candidate => candidate.CandidateId == SelectedCandidateId))
        {
            return false;
        }
        var trimmed = EditedText.Trim();
        // Example with maxCharacters 400: "  hi  " approves as "hi", while whitespace-only text
        // trims to length 0 and is rejected.
        if (trimmed.Length == 0 || trimmed.Length > maxCharacters) return false;
        candidateId = SelectedCandidateId;
        finalText = trimmed;
        editBuffers[candidateId] = finalText;
        EditedText = finalText;
        IsEditing = false;
        return true;
    }
}

/// <summary>
/// After Invalidate, every TryRun returns false without calling the action until Reset.
/// </summary>
internal sealed class DraftReviewDestinationGate
{
    private bool invalidated;

    internal void Reset() => invalidated = false;
    internal void Invalidate() => invalidated = true;

    internal bool TryRun(bool destinationCurrent, Action action)
    {
        if (invalidated || !destinationCurrent) return false;
        action();
        return true;
    }

    internal bool TryRun<T>(
        bool destinationCurrent,
        Func<T> action,
        out T result)
    {
        // Stays default when the action is skipped, so callers must check the return value before
        // using result.
        result = default!;
        if (invalidated || !destinationCurrent) return false;
        result = action();
        return true;
    }
}

internal sealed record DraftReviewModel(
    string CycleId,
    int CandidateSetVersion,
    string SituationSummary,
    IReadOnlyList<DraftReviewCandidateModel> Candidates)
{
    /// <summary>
    /// Checks proceed in order and the first failure returns false with model left null. cycle_id
    /// is limited to 512 characters, situation_summary to 320, and candidate_set_version must be an
    /// integer of at least 1.
    /// </summary>
    internal static bool TryFromCommand(JsonElement command, out DraftReviewModel? model)
    {
        model = null;
        if (!command.TryGetProperty("review", out var review) ||
            review.ValueKind != JsonValueKind.Object ||
            !BoundedString(review, "cycle_id", 512, out var cycleId) ||
            !review.TryGetProperty("candidate_set_version", out var versionElement) ||
            versionElement.ValueKind != JsonValueKind.Number ||
            !versionElement.TryGetInt32(out var version) ||
            version < 1 ||
            !BoundedString(review, "situation_summary", 320, out var situation) ||
            !review.TryGetProperty("candidates", out var list) ||
            list.ValueKind != JsonValueKind.Array ||
            list.GetArrayLength() != 3)
        {
            return false;
        }
        // The presence of fast_draft_contract switches every candidate to the compact form. When
        // present, it must be a string matching FastDraftContract exactly.
        var compactFastDraft = review.TryGetProperty("fast_draft_contract", out var contractElement);
        if (compactFastDraft && (
            contractElement.ValueKind != JsonValueKind.String ||
            !string.Equals(
                contractElement.GetString(),
                FastDraftContract,
                StringComparison.Ordinal)))
        {
            return false;
        }
        var candidates = new List<DraftReviewCandidateModel>(3);
        foreach (var item in list.EnumerateArray())
        {
            if (!TryCandidate(item, compactFastDraft, out var candidate)) return false;
            candidates.Add(candidate!);
        }
        // Ids must be distinct case-sensitively and labels distinct ignoring case, so "Calm" and
        // "calm" count as duplicates.
        if (candidates.Select(candidate => candidate.CandidateId).Distinct(StringComparer.Ordinal).Count()
                != 3
            || candidates.Select(candidate => candidate.Label)
                .Distinct(StringComparer.OrdinalIgnoreCase).Count()
                != 3)
        {
            return false;
        }
        // The command's top-level "candidates" array must equal the candidate texts, in order.
        // StringArray does not trim but candidate Text is trimmed, so a top-level entry with
        // surrounding whitespace fails this match.
        var directTexts = StringArray(command, "candidates");
        if (directTexts.Count != 3 ||
            !directTexts.SequenceEqual(
                candidates.Select(candidate => candidate.Text),
                StringComparer.Ordinal))
        {
            return false;
        }
        model = new DraftReviewModel(cycleId, version, situation, candidates);
        return true;
    }

    /// <summary>
    /// Each field must be a non-blank string that fits its limit after trimming. final_text allows
    /// 400 characters and the others 512. The outs receive trimmed values, or all stay empty on
    /// failure.
    /// </summary>
    internal static bool TryCommit(
        JsonElement command,
        out string requestId,
        out string cycleId,
        out string candidateId,
        out string finalText,
        out string pasteToken)
    {
        requestId = "";
        cycleId = "";
        candidateId = "";
        finalText = "";
        pasteToken = "";
        if (!BoundedString(command, "request_id", 512, out var request) ||
            !BoundedString(command, "cycle_id", 512, out var cycle) ||
            !BoundedString(command, "candidate_id", 512, out var candidate) ||
            !BoundedString(
                command,
                "final_text",
                400,
                out var text) ||
            !BoundedString(command, "paste_token", 512, out var token))
        {
            return false;
        }
        requestId = request;
        cycleId = cycle;
        candidateId = candidate;
        finalText = text;
        pasteToken = token;
        return true;
    }

    /// <summary>
    /// One word: a letter or digit first, then letters, digits, straight or curly apostrophes,
    /// underscores or hyphens. There are no spaces, so "two words" fails.
    /// </summary>
    private static readonly Regex OneWordLabel = new(
        @"^[\p{L}\p{N}][\p{L}\p{N}'’_-]*$",
        RegexOptions.CultureInvariant);
    private const string FastDraftContract = "welravik-draft-fast/v1";

    private static bool TryCandidate(
        JsonElement item,
        bool compactFastDraft,
        out DraftReviewCandidateModel? candidate)
    {
        candidate = null;
        if (item.ValueKind != JsonValueKind.Object ||
            !BoundedString(item, "candidate_id", 512, out var id) ||
            !BoundedString(item, "label", 32, out var label) ||
            !OneWordLabel.IsMatch(label) ||
            !BoundedString(item, "text", 400, out var text) ||
            !BoundedString(item, "decision", 160, out var decision) ||
            !BoundedList(item, "drivers", 4, 160, out var drivers) ||
            !BoundedList(item, "thinking", 4, 160, out var thinking) ||
            !BoundedList(item, "voice", 4, 160, out var voice) ||
            !BoundedList(item, "conditions", 4, 160, out var conditions))
        {
            return false;
        }
        // Compact candidates must have all four lists empty. Full candidates need at least one
        // drivers, thinking and voice entry, while conditions may be empty.
        if (compactFastDraft
                ? drivers.Count != 0 || thinking.Count != 0 || voice.Count != 0 || conditions.Count != 0
                : drivers.Count == 0 || thinking.Count == 0 || voice.Count == 0)
        {
            return false;
        }
        candidate = new DraftReviewCandidateModel(
            id,
            label,
            text,
            drivers,
            decision,
            thinking,
            voice,
            conditions);
        return true;
    }

    /// <summary>
    /// Fails on a missing, non-string or blank property, or when the trimmed text is longer than
    /// maxCharacters UTF-16 characters.
    /// </summary>
    private static bool BoundedString(
        JsonElement value,
        string property,
        int maxCharacters,
        out string result)
    {
        result = "";
        if (!value.TryGetProperty(property, out var element) ||
            element.ValueKind != JsonValueKind.String)
        {
            return false;
        }
        var text = element.GetString()?.Trim();
        if (string.IsNullOrWhiteSpace(text) || text.Length > maxCharacters) return false;
        result = text;
        return true;
    }

    /// <summary>
    /// Accepts an array of at most maxItems strings, each non-blank and within maxCharacters after
    /// trimming; an empty array passes. Any non-string or bad item fails the whole list.
    /// </summary>
    private static bool BoundedList(
        JsonElement value,
        string property,
        int maxItems,
        int maxCharacters,
        out IReadOnlyList<string> result)
    {
        result = [];
        if (!value.TryGetProperty(property, out var element) ||
            element.ValueKind != JsonValueKind.Array ||
            element.GetArrayLength() > maxItems)
        {
            return false;
        }
        var output = new List<string>();
        foreach (var item in element.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String) return false;
            var text = item.GetString()?.Trim();
            if (string.IsNullOrWhiteSpace(text) || text.Length > maxCharacters) return false;
            output.Add(text);
        }
        result = output;
        return true;
    }

    /// <summary>
    /// Returns an empty list on any problem instead of signalling failure, so callers detect errors
    /// through Count. Values keep their original whitespace.
    /// </summary>
    private static IReadOnlyList<string> StringArray(JsonElement value, string property)
    {
        if (!value.TryGetProperty(property, out var element) || element.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        var values = new List<string>();
        foreach (var item in element.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String) return [];
            var text = item.GetString();
            if (string.IsNullOrWhiteSpace(text)) return [];
            values.Add(text);
        }
        return values;
    }
}

/// <summary>
/// One validated candidate; every string field here was trimmed and bounded by TryCandidate.
/// </summary>
internal sealed record DraftReviewCandidateModel(
    string CandidateId,
    string Label,
    string Text,
    IReadOnlyList<string> Drivers,
    string Decision,
    IReadOnlyList<string> Thinking,
    IReadOnlyList<string> Voice,
    IReadOnlyList<string> Conditions);
