/*
 * Decides whether dictated text may be written into a target and runs each insert request at most
 * once before its deadline. Both coordinators consume the request id in a ledger, reject requests
 * that arrive too close to PerformByTime, and then hand the text to a dispatcher with two gate
 * callbacks it can poll before writing and before reading the result back. Discard and Clear mark
 * a request that is being dispatched as cancelled, and an "inserted" outcome for such a request is
 * downgraded to "uncertain". No result is reported once the clock reaches the deadline. Small
 * helpers track the voice session and HUD state.
 */
namespace MelsaTra;

internal readonly record struct DictationTargetEligibility(
    bool Focused,
    bool Enabled,
    bool Password,
    bool ReadOnly,
    bool Supported,
    bool OriginalValueUnchanged,
    bool SelectionValid)
{
    /// <summary>
    /// True only when all seven flags favour insertion, with Password and ReadOnly required to be
    /// false; a single failing flag blocks the insert.
    /// </summary>
    internal bool CanInsert =>
        Focused &&
        Enabled &&
        !Password &&
        !ReadOnly &&
        Supported &&
        OriginalValueUnchanged &&
        SelectionValid;
}

/// <summary>
/// Remembers every request id it has seen and never forgets one, so Consume returns true the first
/// time an id is seen and false on every repeat.
/// </summary>
internal sealed class DictationRequestLedger
{
    private readonly HashSet<string> consumed = new();

    internal bool Consume(string requestId) => consumed.Add(requestId);
}

/// <summary>
/// A session is active from Start until Cancel or Hide. FinalizeSession leaves it active but not
/// recording, which is the state DictationHudState tests for.
/// </summary>
internal sealed class VoiceInputSessionLifecycle
{
    internal bool IsActive { get; private set; }
    internal bool IsRecording { get; private set; }

    internal bool Start()
    {
        if (IsActive) return false;
        IsActive = true;
        IsRecording = true;
        return true;
    }

    internal void FinalizeSession()
    {
        // Without an active session this does nothing, so a finalized state can only follow a
        // successful Start.
        if (IsActive) IsRecording = false;
    }

    internal bool Cancel()
    {
        // Captured before Hide resets the flags, so the caller learns whether there was a session
        // to cancel.
        var existed = IsActive;
        Hide();
        return existed;
    }

    internal void Hide()
    {
        IsActive = false;
        IsRecording = false;
    }
}

internal static class DictationHudState
{
    /// <summary>
    /// True only for a session that is active and finalized whose active request id matches
    /// requestId exactly; a null activeRequestId never matches.
    /// </summary>
    internal static bool ShouldIgnoreRecording(
        string? activeRequestId,
        bool sessionActive,
        bool sessionRecording,
        string requestId)
        => sessionActive &&
           !sessionRecording &&
           string.Equals(activeRequestId, requestId, StringComparison.Ordinal);
}

internal static class DictationInsertText
{
    /// <summary>
    /// Splits a field's text into the parts before and after the caret. A true result means
    /// insertion can go ahead with these parts. A false result always comes with empty strings.
    /// </summary>
    internal static bool TryNormalizeSelection(
        string rawValue,
        string? semanticValue,
        string observedBefore,
        string observedAfter,
        string? accessibleName,
        out string before,
        out string after)
    {
        var observedRawValue = observedBefore + observedAfter;
        // Without a semantic value, a raw value and an observed value that are both the accessible
        // name padded with whitespace count as an empty field. For example, name "Search" with raw
        // " Search " gives empty parts and true.
        if (semanticValue is null &&
            IsWhitespaceDecoratedAccessibleLabel(rawValue, accessibleName) &&
            IsWhitespaceDecoratedAccessibleLabel(observedRawValue, accessibleName)) {
            before = "";
            after = "";
            return true;
        }

        var comparableValue = rawValue;
        // A raw value equal to the accessible name may be the label rather than content. With no
        // distinct semantic value the split is refused; otherwise the semantic value is compared
        // instead.
        if (!string.IsNullOrEmpty(accessibleName) &&
            string.Equals(rawValue, accessibleName, StringComparison.Ordinal)) {
            if (semanticValue is null ||
                string.Equals(rawValue, semanticValue, StringComparison.Ordinal)) {
                before = "";
                after = "";
                return false;
            }
            comparableValue = semanticValue;
        }

        // The observed halves are trusted only when, joined together, they reproduce the value
        // exactly.
        if (string.Equals(comparableValue, observedRawValue, StringComparison.Ordinal)) {
            before = observedBefore;
            after = observedAfter;
            return true;
        }

        // An empty value with a mismatched observation still allows insertion into an empty field.
        if (comparableValue.Length == 0) {
            before = "";
            after = "";
            return true;
        }

        before = "";
        after = "";
        return false;
    }

    /// <summary>
    /// The value must be strictly longer than the name, so an exact name never counts as decorated.
    /// Trim removes leading and trailing whitespace only.
    /// </summary>
    private static bool IsWhitespaceDecoratedAccessibleLabel(
        string value,
        string? accessibleName)
        => !string.IsNullOrEmpty(accessibleName) &&
           value.Length > accessibleName.Length &&
           string.Equals(value.Trim(), accessibleName, StringComparison.Ordinal);

    /// <summary>
    /// For example, before "ab", after "cd" and insertion "X" give "abXcd".
    /// </summary>
    internal static string ExpectedValue(string before, string after, string insertion)
        => before + insertion + after;
}

internal static class VoiceInputRuntimeCapability
{
    internal static bool IsReady(bool keyboardHookInstalled) => keyboardHookInstalled;
}

/// <summary>
/// FailureCode is set only by Failed and Uncertain.
/// </summary>
internal readonly record struct DictationTerminalResult(
    string Outcome,
    string? FailureCode)
{
    internal static DictationTerminalResult NoDestination() =>
        new("no_destination", null);
    internal static DictationTerminalResult Failed(string code) =>
        new("failed", code);
    internal static DictationTerminalResult Inserted() =>
        new("inserted", null);
    internal static DictationTerminalResult Uncertain(string code) =>
        new("uncertain", code);
}

internal sealed class DictationInsertionCoordinator<TTarget>
    where TTarget : class
{
    /// <summary>
    /// Minimum time left before PerformByTime for a request to be accepted or a mutation to start.
    /// </summary>
    private static readonly TimeSpan ResultReportMargin = TimeSpan.FromMilliseconds(500);

    private readonly IDictationInsertionPort<TTarget> port;
    private readonly Func<DateTimeOffset> clock;
    private readonly Func<string, bool> isCancellationRequested;
    private readonly DictationRequestLedger requestLedger = new();
    private readonly Dictionary<string, TTarget> targets = new(StringComparer.Ordinal);
    /// <summary>
    /// Ensures CaptureTarget runs at most once per id, even when it found no target, until Discard
    /// or Clear removes the mark.
    /// </summary>
    private readonly HashSet<string> attemptedStopCaptureRequestIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> activeRequestIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> cancelledRequestIds = new(StringComparer.Ordinal);

    internal DictationInsertionCoordinator(
        IDictationInsertionPort<TTarget> port,
        Func<DateTimeOffset>? clock = null,
        Func<string, bool>? isCancellationRequested = null)
    {
        this.port = port;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        this.isCancellationRequested = isCancellationRequested ?? (_ => false);
    }

    internal void CaptureStopTarget(string requestId)
    {
        if (!attemptedStopCaptureRequestIds.Add(requestId)) return;
        var target = port.CaptureTarget();
        if (target is not null) targets[requestId] = target;
    }

    /// <summary>
    /// Forgets any captured target. If this id is being dispatched, marks it cancelled so both
    /// gates close and an insert becomes uncertain.
    /// </summary>
    internal void Discard(string requestId)
    {
        targets.Remove(requestId);
        attemptedStopCaptureRequestIds.Remove(requestId);
        if (activeRequestIds.Contains(requestId)) cancelledRequestIds.Add(requestId);
    }

    /// <summary>
    /// Unlike Discard, applies to every request: all captured targets go, and every request being
    /// dispatched is cancelled.
    /// </summary>
    internal void Clear()
    {
        targets.Clear();
        attemptedStopCaptureRequestIds.Clear();
        foreach (var requestId in activeRequestIds) cancelledRequestIds.Add(requestId);
    }

    internal void Perform(
        PerformDictationInsertCommand command,
        DateTimeOffset now,
        Action<DictationTerminalResult, DateTimeOffset> completion)
    {
        // Results that would arrive at or after the deadline are dropped silently. The reported
        // time comes from the clock, not from now.
        void Complete(DictationTerminalResult terminal)
        {
            var completedAt = clock();
            if (completedAt >= command.PerformByTime) return;
            completion(terminal, completedAt);
        }

        // The id is consumed before any other check, so even a request rejected later cannot be
        // retried.
        if (!requestLedger.Consume(command.RequestId)) {
            Complete(DictationTerminalResult.Failed("duplicate_request"));
            return;
        }
        // For example, now 10:00:00.600 with PerformByTime 10:00:01.000 gives 10:00:01.100, which
        // is not before the deadline, so the request has expired.
        if (now + ResultReportMargin >= command.PerformByTime) {
            Complete(DictationTerminalResult.Failed("perform_expired"));
            return;
        }

        TTarget? target;
        // Removing the target here means a captured target serves at most one Perform. A missing
        // target, or a field whose state changed since capture, gives no destination.
        if (isCancellationRequested(command.RequestId) ||
            !targets.Remove(command.RequestId, out target) ||
            !port.IsCurrentAndEligible(target) ||
            !port.StopSelectionUnchanged(target) ||
            port.CurrentValue(target) != port.OriginalValue(target)) {
            Complete(DictationTerminalResult.NoDestination());
            return;
        }
        // The same checks run again just before dispatch, reading live state through the port and
        // the cancellation callback once more.
        if (isCancellationRequested(command.RequestId) ||
            !port.IsCurrentAndEligible(target) ||
            !port.StopSelectionUnchanged(target) ||
            port.CurrentValue(target) != port.OriginalValue(target)) {
            Complete(DictationTerminalResult.NoDestination());
            return;
        }

        // A mutation may start only until ResultReportMargin before the deadline, so its result
        // still has time to be reported; e.g. PerformByTime 10:00:01.000 stops allowing it at
        // 10:00:00.500.
        bool CanStartMutation() =>
            activeRequestIds.Contains(command.RequestId) &&
            !cancelledRequestIds.Contains(command.RequestId) &&
            !isCancellationRequested(command.RequestId) &&
            clock() + ResultReportMargin < command.PerformByTime;
        // The result may be observed up to the deadline itself, later than a mutation may start,
        // so a write already started can still be checked.
        bool CanObserveResult() =>
            activeRequestIds.Contains(command.RequestId) &&
            !cancelledRequestIds.Contains(command.RequestId) &&
            !isCancellationRequested(command.RequestId) &&
            clock() < command.PerformByTime;
        // While the id is in this set, Discard and Clear record it as cancelled, which closes both
        // gates passed to the dispatcher.
        activeRequestIds.Add(command.RequestId);
        var terminal = port.DispatchDirect(command.Text, target, CanStartMutation, CanObserveResult);
        activeRequestIds.Remove(command.RequestId);
        // Remove runs first, so the cancellation mark is always cleared. Only an "inserted"
        // outcome is downgraded, because the write may already have happened; other outcomes pass
        // through unchanged.
        if ((cancelledRequestIds.Remove(command.RequestId) ||
             isCancellationRequested(command.RequestId)) &&
            terminal.Outcome == "inserted")
            terminal = DictationTerminalResult.Uncertain("cancelled_after_direct_write");
        Complete(terminal);
    }
}

/// <summary>
/// Same flow as the direct coordinator, but there is no captured target. Before dispatch only
/// cancellation is checked, and the delegate gets just the text and the gates.
/// </summary>
internal sealed class DictationPasteCoordinator
{
    private static readonly TimeSpan ResultReportMargin = TimeSpan.FromMilliseconds(500);

    private readonly DictationPasteDispatcher dispatch;
    private readonly Func<DateTimeOffset> clock;
    private readonly Func<string, bool> isCancellationRequested;
    private readonly DictationRequestLedger requestLedger = new();
    private readonly HashSet<string> activeRequestIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> cancelledRequestIds = new(StringComparer.Ordinal);

    internal DictationPasteCoordinator(
        DictationPasteDispatcher dispatch,
        Func<DateTimeOffset>? clock = null,
        Func<string, bool>? isCancellationRequested = null)
    {
        this.dispatch = dispatch;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        this.isCancellationRequested = isCancellationRequested ?? (_ => false);
    }

    internal void Discard(string requestId)
    {
        if (activeRequestIds.Contains(requestId)) cancelledRequestIds.Add(requestId);
    }

    internal void Clear()
    {
        foreach (var requestId in activeRequestIds) cancelledRequestIds.Add(requestId);
    }

    internal void Perform(
        PerformDictationInsertCommand command,
        DateTimeOffset now,
        Action<DictationTerminalResult, DateTimeOffset> completion)
    {
        void Complete(DictationTerminalResult terminal)
        {
            var completedAt = clock();
            if (completedAt >= command.PerformByTime) return;
            completion(terminal, completedAt);
        }

        if (!requestLedger.Consume(command.RequestId)) {
            Complete(DictationTerminalResult.Failed("duplicate_request"));
            return;
        }
        if (now + ResultReportMargin >= command.PerformByTime) {
            Complete(DictationTerminalResult.Failed("perform_expired"));
            return;
        }
        if (isCancellationRequested(command.RequestId)) {
            Complete(DictationTerminalResult.NoDestination());
            return;
        }

        bool CanStartMutation() =>
            activeRequestIds.Contains(command.RequestId) &&
            !cancelledRequestIds.Contains(command.RequestId) &&
            !isCancellationRequested(command.RequestId) &&
            clock() + ResultReportMargin < command.PerformByTime;
        bool CanObserveResult() =>
            activeRequestIds.Contains(command.RequestId) &&
            !cancelledRequestIds.Contains(command.RequestId) &&
            !isCancellationRequested(command.RequestId) &&
            clock() < command.PerformByTime;
        activeRequestIds.Add(command.RequestId);
        DictationTerminalResult terminal;
        try {
            terminal = dispatch(command.Text, CanStartMutation, CanObserveResult);
        } catch {
            terminal = DictationTerminalResult.Failed("paste_dispatch_failed");
        }
        activeRequestIds.Remove(command.RequestId);
        if ((cancelledRequestIds.Remove(command.RequestId) ||
             isCancellationRequested(command.RequestId)) &&
            terminal.Outcome == "inserted")
            terminal = DictationTerminalResult.Uncertain("cancelled_after_paste_dispatch");
        Complete(terminal);
    }
}

/// <summary>
/// The coordinators read only RequestId, Text and PerformByTime. PerformByTime is the deadline
/// compared against the clock.
/// </summary>
internal sealed record PerformDictationInsertCommand(
    string ProtocolVersion,
    string RequestId,
    string Text,
    string TextSha256,
    int TextUtf8Bytes,
    string IssuedAt,
    string PerformBy,
    DateTimeOffset PerformByTime);
