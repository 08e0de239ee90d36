/*
 * Checks inbound screen-task dock commands and builds outbound action messages, in both cases
 * accepting only a fixed shape. TryParseShow, TryParseHide and TryParseRecapture return false
 * rather than throw when a check fails. Each parser requires an exact key set and non-blank
 * strings within length bounds. Show and recapture wrap their result in an immutable record. Each
 * candidate inside a show command must also use one of a fixed set of effect, time and cost class
 * strings. Outgoing actions go through ToWireObject, which throws on any bad combination and
 * otherwise returns a dictionary keyed by snake_case names.
 */
using System.Text.Json;

namespace MelsaTra;

/// <summary>
/// TryParseRecapture never produces this record with both flags true, because it rejects a command
/// that sets both.
/// </summary>
internal sealed record ScreenTaskRecaptureCommand(
  string RequestId,
  string ChallengeId,
  string ExpectedBundleId,
  string ExpectedWindowRef,
  bool LocalOcrRequired = false,
  bool VisualCaptureRequired = false
);

internal sealed record ScreenTaskDockCommand(
  string RequestId,
  int ScreenId,
  string Phase,
  string ScopeLabel,
  string AppLabel,
  string? Message,
  IReadOnlyList<ScreenTaskDockCandidate> Candidates
);

internal sealed record ScreenTaskDockCandidate(
  string CandidateId,
  string Objective,
  string WhyNow,
  string EffectClass,
  string EstimatedTimeClass,
  string EstimatedCostClass,
  IReadOnlyList<string> MissingDecisions
);

internal sealed record ScreenTaskDockAction(
  string RequestId,
  string Action,
  string? CandidateId = null,
  string? ObjectiveOverride = null
)
{
  /// <summary>
  /// Throws InvalidOperationException carrying a short code string, so a caller gets either a
  /// complete wire message or an exception and never a partial dictionary.
  /// </summary>
  internal Dictionary<string, object?> ToWireObject()
  {
    if (!ScreenTaskDockProtocol.IsBoundedNonEmpty(RequestId, 512))
    {
      throw new InvalidOperationException("invalid_screen_task_request");
    }

    var action = new Dictionary<string, object?>
    {
      ["type"] = "screen_task_action",
      ["request_id"] = RequestId,
      ["action"] = Action
    };

    // The action decides which optional fields are allowed. Select needs a candidate and may carry
    // an override. Instruct needs an override and forbids a candidate. Review, dismiss and cancel
    // forbid both, and any other action string is rejected.
    switch (Action)
    {
      case "select":
        // Example: select with CandidateId "c1" passes when the override is null, but fails when
        // the override is 4001 characters long or only whitespace.
        if (
          !ScreenTaskDockProtocol.IsBoundedNonEmpty(CandidateId, 512) ||
          (ObjectiveOverride is not null &&
            !ScreenTaskDockProtocol.IsBoundedNonEmpty(ObjectiveOverride, 4000))
        )
        {
          throw new InvalidOperationException("invalid_screen_task_select");
        }

        action["candidate_id"] = CandidateId;
        // The key is left out when there is no override, so an absent override is never sent as a
        // null value.
        if (ObjectiveOverride is not null) action["objective_override"] = ObjectiveOverride;
        break;
      case "instruct":
        if (
          !ScreenTaskDockProtocol.IsBoundedNonEmpty(ObjectiveOverride, 4000) ||
          CandidateId is not null
        )
        {
          throw new InvalidOperationException("invalid_screen_task_instruction");
        }

        action["objective_override"] = ObjectiveOverride;
        break;
      case "review" or "dismiss" or "cancel":
        if (CandidateId is not null || ObjectiveOverride is not null)
        {
          throw new InvalidOperationException("invalid_screen_task_action");
        }

        break;
      default:
        throw new InvalidOperationException("invalid_screen_task_action");
    }

    return action;
  }
}

internal static class ScreenTaskDockProtocol
{
  /// <summary>
  /// Ordinal comparison makes matching case-sensitive, so "Saved" is not a valid phase.
  /// </summary>
  private static readonly HashSet<string> Phases = new(StringComparer.Ordinal)
  {
    "understanding", "proposed", "empty", "saving", "saved", "error"
  };

  internal static bool TryParseShow(
    JsonElement command,
    out ScreenTaskDockCommand? parsed
  )
  {
    parsed = null;
    // The value under "type" is only required to exist and is not compared here. screen_id must be
    // an integral JSON number from 0 to 64, so 1.5 fails TryGetInt32. The candidates array may be
    // empty but may hold no more than three entries.
    if (
      !HasExactKeys(
        command,
        [
          "type",
          "request_id",
          "screen_id",
          "phase",
          "scope_label",
          "app_label",
          "candidates"
        ],
        "message"
      ) ||
      !TryBoundedString(command, "request_id", 512, out var requestId) ||
      !TryBoundedString(command, "phase", 64, out var phase) ||
      !Phases.Contains(phase) ||
      !TryBoundedString(command, "scope_label", 128, out var scope) ||
      !TryBoundedString(command, "app_label", 512, out var appLabel) ||
      !command.TryGetProperty("screen_id", out var screenValue) ||
      screenValue.ValueKind != JsonValueKind.Number ||
      !screenValue.TryGetInt32(out var screenId) || screenId is < 0 or > 64 ||
      !command.TryGetProperty("candidates", out var candidates) ||
      candidates.ValueKind != JsonValueKind.Array ||
      candidates.GetArrayLength() > 3
    )
    {
      return false;
    }

    string? message = null;
    // HasExactKeys already allows "message" as the one optional key. If it is present, it must be
    // a non-blank string of at most 2000 characters, so a JSON null value fails instead of
    // counting as absent.
    if (
      command.TryGetProperty("message", out _) &&
      !TryBoundedString(command, "message", 2000, out message)
    )
    {
      return false;
    }

    var parsedCandidates = new List<ScreenTaskDockCandidate>();
    // A single bad candidate rejects the whole command, and parsed stays null.
    foreach (var value in candidates.EnumerateArray())
    {
      if (!TryParseCandidate(value, out var candidate))
      {
        return false;
      }

      parsedCandidates.Add(candidate!);
    }

    parsed = new ScreenTaskDockCommand(
      requestId,
      screenId,
      phase,
      scope,
      appLabel,
      message,
      parsedCandidates
    );
    return true;
  }

  internal static bool TryParseHide(JsonElement command, out string requestId)
  {
    requestId = string.Empty;
    // The command must have exactly these two keys. As in the show parser, the value of "type" is
    // not checked.
    return HasExactKeys(command, ["type", "request_id"]) &&
      TryBoundedString(command, "request_id", 512, out requestId);
  }

  internal static bool TryParseRecapture(
    JsonElement command,
    out ScreenTaskRecaptureCommand? parsed
  )
  {
    parsed = null;
    // A flag counts only when its value is JSON true. Example: "local_ocr_required": false leaves
    // the flag false, so the five-key set is chosen and the sixth key makes HasExactKeys fail.
    var localOcrRequired = command.TryGetProperty(
        "local_ocr_required",
        out var localOcrValue
      ) &&
      localOcrValue.ValueKind == JsonValueKind.True;
    var visualCaptureRequired = command.TryGetProperty(
        "visual_capture_required",
        out var visualCaptureValue
      ) &&
      visualCaptureValue.ValueKind == JsonValueKind.True;
    // Requesting both OCR and visual capture at once is rejected.
    if (localOcrRequired && visualCaptureRequired) return false;
    IReadOnlyCollection<string> requiredKeys =
      localOcrRequired ? ["type", "request_id", "challenge_id", "expected_bundle_id", "expected_window_ref", "local_ocr_required"]
      : visualCaptureRequired ? ["type", "request_id", "challenge_id", "expected_bundle_id", "expected_window_ref", "visual_capture_required"]
      : ["type", "request_id", "challenge_id", "expected_bundle_id", "expected_window_ref"];
    if (
      !HasExactKeys(command, requiredKeys) ||
      !TryBoundedString(command, "request_id", 512, out var requestId) ||
      !TryBoundedString(command, "challenge_id", 512, out var challengeId) ||
      !TryBoundedString(command, "expected_bundle_id", 512, out var bundleId) ||
      !TryBoundedString(command, "expected_window_ref", 512, out var windowRef)
    )
    {
      return false;
    }

    parsed = new ScreenTaskRecaptureCommand(
      requestId,
      challengeId,
      bundleId,
      windowRef,
      localOcrRequired,
      visualCaptureRequired
    );
    return true;
  }

  /// <summary>
  /// Length is counted in UTF-16 characters, and a string made only of whitespace is rejected like
  /// null or empty.
  /// </summary>
  internal static bool IsBoundedNonEmpty(string? value, int maximumLength)
  {
    return value is not null &&
      value.Length <= maximumLength &&
      !string.IsNullOrWhiteSpace(value);
  }

  private static readonly HashSet<string> EffectClasses = new(
    StringComparer.Ordinal
  )
  {
    "read_only", "draft_only"
  };

  private static readonly HashSet<string> TimeClasses = new(StringComparer.Ordinal)
  {
    "instant", "short", "background"
  };

  private static readonly HashSet<string> CostClasses = new(StringComparer.Ordinal)
  {
    "low", "medium", "high"
  };

  private static bool TryParseCandidate(
    JsonElement value,
    out ScreenTaskDockCandidate? parsed
  )
  {
    parsed = null;
    // A candidate has no optional keys. missing_decisions may be empty but may hold no more than
    // 32 entries.
    if (
      !HasExactKeys(
        value,
        [
          "candidate_id",
          "objective",
          "why_now",
          "effect_class",
          "estimated_time_class",
          "estimated_cost_class",
          "missing_decisions"
        ]
      ) ||
      !TryBoundedString(value, "candidate_id", 512, out var candidateId) ||
      !TryBoundedString(value, "objective", 4000, out var objective) ||
      !TryBoundedString(value, "why_now", 4000, out var whyNow) ||
      !TryBoundedString(value, "effect_class", 64, out var effectClass) ||
      !EffectClasses.Contains(effectClass) ||
      !TryBoundedString(value, "estimated_time_class", 64, out var timeClass) ||
      !TimeClasses.Contains(timeClass) ||
      !TryBoundedString(value, "estimated_cost_class", 64, out var costClass) ||
      !CostClasses.Contains(costClass) ||
      !value.TryGetProperty("missing_decisions", out var decisionsValue) ||
      decisionsValue.ValueKind != JsonValueKind.Array ||
      decisionsValue.GetArrayLength() > 32
    )
    {
      return false;
    }

    var decisions = new List<string>();
    foreach (var item in decisionsValue.EnumerateArray())
    {
      // Every decision must be a string. A number or a null element rejects the whole candidate.
      if (item.ValueKind != JsonValueKind.String)
      {
        return false;
      }

      var decision = item.GetString();
      if (!IsBoundedNonEmpty(decision, 2000))
      {
        return false;
      }

      decisions.Add(decision!);
    }

    parsed = new ScreenTaskDockCandidate(
      candidateId,
      objective,
      whyNow,
      effectClass,
      timeClass,
      costClass,
      decisions
    );
    return true;
  }

  /// <summary>
  /// On failure the out value is an empty string, not null. Callers chain these calls with
  /// short-circuit operators, so they never read a failed value.
  /// </summary>
  internal static bool TryBoundedString(
    JsonElement objectValue,
    string propertyName,
    int maximumLength,
    out string value
  )
  {
    value = string.Empty;
    if (
      !objectValue.TryGetProperty(propertyName, out var property) ||
      property.ValueKind != JsonValueKind.String
    )
    {
      return false;
    }

    var text = property.GetString();
    if (!IsBoundedNonEmpty(text, maximumLength))
    {
      return false;
    }

    value = text!;
    return true;
  }

  private static bool HasExactKeys(
    JsonElement value,
    IReadOnlyCollection<string> requiredKeys,
    string? optionalKey = null
  )
  {
    if (value.ValueKind != JsonValueKind.Object)
    {
      return false;
    }

    // The names are gathered into an ordinal set, so the count below is the number of distinct
    // names.
    var actual = value.EnumerateObject().Select(property => property.Name)
      .ToHashSet(StringComparer.Ordinal);
    // Example: show has seven required keys plus "message", so an object with seven or eight
    // distinct keys passes this range check.
    var maximumCount = requiredKeys.Count + (optionalKey is null ? 0 : 1);
    if (
      actual.Count < requiredKeys.Count ||
      actual.Count > maximumCount ||
      requiredKeys.Any(key => !actual.Contains(key))
    )
    {
      return false;
    }

    // At this point every required key is present. If there is one extra key, it must be the
    // optional one: an eighth key named "msg" fails, while "message" passes.
    return optionalKey is null || actual.Count == requiredKeys.Count ||
      actual.Contains(optionalKey);
  }
}
