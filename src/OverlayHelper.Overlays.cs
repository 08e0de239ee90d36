/*
 * Handles three related jobs against other applications' windows through UI Automation and Win32
 * calls: dictation targets, the request overlays, and the final-paste flow. For dictation, it
 * reads the text before and after an element's single selection and checks whether the element can
 * take inserted text. For overlays, it creates the panel, flow and progress overlays on first use
 * and keeps per-request anchors and paste targets. For final paste, a preview is checked against
 * the foreground window, held in the state machine with an expiry timer, approved, and then
 * performed by PasteFinalContent. PasteFinalContent re-validates the destination around every
 * clipboard write and Ctrl+V. Shared state across these steps is finalPasteMachine,
 * finalPastePreviewCapture, finalPasteExpiryTimer and suppressFinalPasteReturnUntil.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Automation;

namespace MelsaTra;

internal sealed partial class OverlayHelper
{
    /// <summary>
    /// Re-reads the element's selection, value, legacy value and name, and normalizes them the same
    /// way the target was built. It is true only when the normalized before and after text still
    /// equal the target's recorded text. Any read or normalization failure gives false.
    /// </summary>
    private static bool HasCurrentDictationSelection(DictationStopTarget target)
    {
        // Fails when the element has no TextPattern, has zero or several selections, or automation
        // throws.
        if (!TryReadDictationSelection(target.Element, out var before, out var after)) return false;
        var value = ReadDictationText(target.Element);
        var legacy = ReadDictationLegacyValue(target.Element);
        var accessibleName = ReadDictationAccessibleName(target.Element);
        // A missing ValuePattern value rules out a match even when the selection itself could be
        // read.
        return value is not null
            && DictationInsertText.TryNormalizeSelection(value, legacy, before, after, accessibleName, out var currentBefore, out var currentAfter)
            && currentBefore == target.Before
            && currentAfter == target.After;
    }
    /// <summary>
    /// Splits the document range at the one selection. The before text runs from the document start
    /// to the selection start, and the after text runs from the selection end to the document end,
    /// so the selected text is in neither. Both outputs stay empty when it returns false.
    /// </summary>
    private static bool TryReadDictationSelection(AutomationElement element, out string beforeText, out string afterText)
    {
        beforeText = ""; afterText = "";
        try
        {
            if (!element.TryGetCurrentPattern(TextPattern.Pattern, out var value) || value is not TextPattern text) return false;
            var selections = text.GetSelection();
            // With several selections there is no single split point, so that case is refused
            // rather than picking one.
            if (selections.Length != 1) return false;
            var document = text.DocumentRange;
            var before = document.Clone();
            // Pulls the clone's end back to the selection start, leaving only the text ahead of
            // the selection.
            before.MoveEndpointByRange(System.Windows.Automation.Text.TextPatternRangeEndpoint.End, selections[0], System.Windows.Automation.Text.TextPatternRangeEndpoint.Start);
            var after = document.Clone();
            // Pushes the clone's start forward to the selection end, leaving only the text after
            // the selection.
            after.MoveEndpointByRange(System.Windows.Automation.Text.TextPatternRangeEndpoint.Start, selections[0], System.Windows.Automation.Text.TextPatternRangeEndpoint.End);
            // GetText(-1) reads the whole range without a length cap, and a null result becomes an
            // empty string.
            beforeText = before.GetText(-1) ?? "";
            afterText = after.GetText(-1) ?? "";
            return true;
        }
        catch { return false; }
    }
    /// <summary>
    /// Any automation exception makes the element ineligible. The actual decision is delegated to
    /// DictationTargetEligibility.CanInsert, with the first, sixth and seventh arguments fixed to
    /// true here.
    /// </summary>
    private static bool IsEligibleDictationTarget(AutomationElement element)
    {
        try
        {
            var current = element.Current;
            // Elements belonging to this process, such as its own overlays, are never targets.
            if (current.ProcessId == Environment.ProcessId) return false;
            var readOnly = false;
            var hasValue = element.TryGetCurrentPattern(ValuePattern.Pattern, out var value) && value is ValuePattern;
            // Without a ValuePattern, readOnly stays false and hasValue is false.
            if (value is ValuePattern valuePattern) readOnly = valuePattern.Current.IsReadOnly;
            // TextPattern is probed only after a ValuePattern was found, so an element with text
            // but no value reports hasText false.
            var hasText = hasValue && element.TryGetCurrentPattern(TextPattern.Pattern, out var text) && text is TextPattern;
            return new DictationTargetEligibility(true, current.IsEnabled, current.IsPassword, readOnly, hasText, true, true).CanInsert;
        }
        catch { return false; }
    }
    /// <summary>
    /// Returns null both when the element lacks a ValuePattern and when reading it throws.
    /// </summary>
    private static string? ReadDictationText(AutomationElement element)
    {
        try { return element.TryGetCurrentPattern(ValuePattern.Pattern, out var value) && value is ValuePattern valuePattern ? valuePattern.Current.Value : null; }
        catch { return null; }
    }
    private static string? ReadDictationAccessibleName(AutomationElement element)
    {
        try { return element.Current.Name; } catch { return null; }
    }
    /// <summary>
    /// Reaches the LegacyIAccessible pattern through reflection and returns its Value property. It
    /// gives null when the type, its static Pattern field, the pattern on the element or a string
    /// value is missing, or when any step throws.
    /// </summary>
    private static string? ReadDictationLegacyValue(AutomationElement element)
    {
        try
        {
            // Passing false makes a missing type come back as null instead of throwing.
            var legacyType = Type.GetType("System.Windows.Automation.LegacyIAccessiblePattern, UIAutomationClient", false);
            var patternField = legacyType?.GetField("Pattern", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            if (patternField?.GetValue(null) is not AutomationPattern pattern || !element.TryGetCurrentPattern(pattern, out var value)) return null;
            // Current is read off the pattern object returned by TryGetCurrentPattern, using the
            // type resolved above.
            var current = legacyType?.GetProperty("Current")?.GetValue(value);
            var legacyValue = current?.GetType().GetProperty("Value")?.GetValue(current);
            return legacyValue as string;
        }
        catch { return null; }
    }
    /// <summary>
    /// Echoes the command's identifying fields next to the outcome, so the receiver can match the
    /// result to its request. failureCode may be null, and the timestamp is formatted by the
    /// protocol helper.
    /// </summary>
    private void EmitDictationInsertResult(PerformDictationInsertCommand command, string outcome, string? failureCode, DateTimeOffset observedAt)
    {
        Emit(new
        {
            type = "dictation_insert_result",
            protocolVersion = command.ProtocolVersion,
            requestId = command.RequestId,
            textSha256 = command.TextSha256,
            textUtf8Bytes = command.TextUtf8Bytes,
            performBy = command.PerformBy,
            observedAt = DictationInsertProtocol.FormatTimestamp(observedAt),
            outcome,
            failureCode
        });
    }

    /// <summary>
    /// Records the anchor so a later ShowFlow for the same request can reuse it when its own anchor
    /// is zero. The panel is created lazily by whichever Show method runs first, always with the
    /// same callbacks, and an Escape dismissal emits panel_dismissed.
    /// </summary>
    void ShowThinking(string requestId, NativePoint anchor, string label)
    {
        requestAnchors[requestId] = anchor;
        panel ??= new(Emit, PasteCandidate, PasteApprovedReviewAtCurrentFocus, RestoreCursorHost, AllowsAcceptanceEffect, () => Emit(new { type = "panel_dismissed", reason = "escape" }));
        panel.ShowThinking(requestId, anchor, label);
    }
    void ShowCandidates(string requestId, List<string> candidates, DraftReviewModel? review = null)
    {
        panel ??= new(Emit, PasteCandidate, PasteApprovedReviewAtCurrentFocus, RestoreCursorHost, AllowsAcceptanceEffect, () => Emit(new { type = "panel_dismissed", reason = "escape" }));
        panel.ShowCandidates(requestId, candidates, review);
    }
    void ShowError(string requestId, string message)
    {
        panel ??= new(Emit, PasteCandidate, PasteApprovedReviewAtCurrentFocus, RestoreCursorHost, AllowsAcceptanceEffect, () => Emit(new { type = "panel_dismissed", reason = "escape" }));
        panel.ShowError(requestId, message);
    }
    /// <summary>
    /// A blank or whitespace request id only dismisses the panel. A real id also forgets that
    /// request's paste target and anchor.
    /// </summary>
    void HidePanel(string? requestId = null)
    {
        if (!string.IsNullOrWhiteSpace(requestId))
        {
            pasteTargets.Remove(requestId);
            requestAnchors.Remove(requestId);
        }
        panel?.DismissFromHost();
    }
    /// <summary>
    /// A (0,0) anchor counts as unset and is replaced by the anchor ShowThinking stored, if there
    /// is one. The panel is dismissed first, so the flow replaces it on screen.
    /// </summary>
    void ShowFlow(JsonElement cmd)
    {
        var model = FlowModel.FromJson(cmd);
        if (IsZeroAnchor(model.Anchor) && requestAnchors.TryGetValue(model.RequestId, out var anchor))
            model = model with { Anchor = anchor };
        panel?.DismissFromHost();
        flow ??= new(Emit, CopyText, AllowsAcceptanceEffect);
        flow.ShowFlow(model);
    }
    /// <summary>
    /// Three gates run in order: wire decoding, comparing the preview's destination with the
    /// current foreground window, and the state machine accepting it (state and expiry). Each
    /// rejection only logs a warning and leaves the visible UI unchanged.
    /// </summary>
    void ShowFinalPastePreview(JsonElement cmd)
    {
        var model = FinalPasteProtocol.DecodePreview(cmd);
        if (model is null) { EmitLog("warn", "final_paste_preview_rejected invalid_protocol"); return; }
        var destination = CaptureCurrentFinalPasteDestination();
        var destinationFailure = WindowsFinalPasteDestinationAdapter.Compare(model.Binding.Destination, destination?.Descriptor);
        if (destinationFailure is not null) { EmitLog("warn", "final_paste_preview_rejected " + destinationFailure); return; }
        if (!finalPasteMachine.Receive(model, DateTimeOffset.UtcNow)) { EmitLog("warn", "final_paste_preview_rejected state_or_expiry"); return; }
        // Kept as the baseline that PerformFinalPaste validates against.
        finalPastePreviewCapture = destination;
        panel?.DismissFromHost();
        flow?.Hide();
        finalPasteWindow ??= new FinalPasteWindow(ApproveFinalPaste, CancelFinalPastePreview);
        finalPasteWindow.ShowPreview(model);
        StartFinalPasteExpiryTimer(model);
    }
    /// <summary>
    /// Reads the request id and phase before Approve, because Approve can move the machine back to
    /// Idle. "final-paste" stands in when no request is current.
    /// </summary>
    void ApproveFinalPaste()
    {
        var requestId = finalPasteMachine.CurrentRequestId ?? "final-paste";
        var phase = finalPasteMachine.Phase;
        var approval = finalPasteMachine.Approve(DateTimeOffset.UtcNow, FinalPasteNonce.Generate);
        if (approval is null)
        {
            // A move from Prepared to Idle during Approve means the approval expired inside
            // that call, so the user sees the expiry instead of a bare log line.
            if (phase == FinalPastePhase.Prepared && finalPasteMachine.Phase == FinalPastePhase.Idle)
            {
                ShowFinalPasteExpired(requestId);
                return;
            }
            EmitLog("warn", "final_paste_approval_rejected state_or_expiry");
            return;
        }
        // Stopping the timer here keeps it from expiring a preview that has already been approved.
        StopFinalPasteExpiryTimer();
        Emit(approval.ToWireObject());
    }
    /// <summary>
    /// Runs the state machine's perform with three callbacks: a clock, a destination check against
    /// the retained preview capture, and PasteFinalContent. A null result means a reentrant call,
    /// which is dropped without touching the timer, the capture or the window.
    /// </summary>
    void PerformFinalPaste(JsonElement cmd)
    {
        var perform = FinalPasteProtocol.DecodePerform(cmd);
        if (perform is null) { EmitLog("warn", "final_paste_perform_rejected invalid_protocol"); return; }
        // Copied into a local so the validation callback uses the capture that existed when
        // perform began.
        var retainedCapture = finalPastePreviewCapture;
        // long.MaxValue keeps this window open for however long the perform takes.
        suppressFinalPasteReturnUntil = long.MaxValue;
        FinalPasteResultEvent? result;
        try
        {
            result = finalPasteMachine.Perform(perform, () => DateTimeOffset.UtcNow,
                expected => WindowsFinalPasteDestinationAdapter.Validate(expected, retainedCapture, CaptureCurrentFinalPasteDestination()),
                (body, attachments, token) => PasteFinalContent(perform.Binding.Destination, token, body, attachments, perform.PerformBy));
        }
        finally
        {
            // The finally block closes the window 500 ms after perform ends, even if it threw.
            // TickCount64 counts milliseconds.
            suppressFinalPasteReturnUntil = Environment.TickCount64 + 500;
        }
        if (result is null) { EmitLog("warn", "final_paste_perform_dropped reentrant_perform"); return; }
        StopFinalPasteExpiryTimer();
        finalPastePreviewCapture = null;
        finalPasteWindow?.ClearAndHide();
        Emit(result.ToWireObject());
    }
    /// <summary>
    /// Resets everything tied to the preview. The 250 ms window is set only if the machine was
    /// holding something; cancelling from Idle leaves it alone.
    /// </summary>
    void CancelFinalPastePreview()
    {
        var hadPendingApproval = finalPasteMachine.Phase != FinalPastePhase.Idle;
        finalPasteMachine.Reset();
        finalPastePreviewCapture = null;
        StopFinalPasteExpiryTimer();
        if (hadPendingApproval) suppressFinalPasteReturnUntil = Environment.TickCount64 + 250;
        finalPasteWindow?.ClearAndHide();
    }
    /// <summary>
    /// Replaces any earlier timer. An already past ExpiresAt becomes a 1 ms interval, so expiry is
    /// handled almost at once rather than never.
    /// </summary>
    void StartFinalPasteExpiryTimer(ShowFinalPastePreviewCommand preview)
    {
        StopFinalPasteExpiryTimer();
        var remaining = preview.ExpiresAt - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero) remaining = TimeSpan.FromMilliseconds(1);
        var requestId = preview.Binding.RequestId;
        var intentId = preview.Binding.IntentId;
        // The timer is bound to the stored dispatcher, so Tick runs on that dispatcher's thread.
        finalPasteExpiryTimer = new(DispatcherPriority.Normal, dispatcher) { Interval = remaining };
        finalPasteExpiryTimer.Tick += (_, _) =>
        {
            // If another request or intent is now current, this timer is stale and stops without
            // expiring anything.
            if (finalPasteMachine.CurrentRequestId != requestId || finalPasteMachine.CurrentIntentId != intentId)
            {
                StopFinalPasteExpiryTimer();
                return;
            }
            var now = DateTimeOffset.UtcNow;
            // An early tick re-arms with the remainder. For example, ExpiresAt 30 s away sets the
            // interval to 30 s; a tick at 29.98 s sets it to 0.02 s.
            if (now < preview.ExpiresAt) { finalPasteExpiryTimer!.Interval = preview.ExpiresAt - now; return; }
            StopFinalPasteExpiryTimer();
            // The expiry message is shown only when the machine confirms it expired a prepared
            // preview.
            if (finalPasteMachine.ExpirePrepared(now))
                ShowFinalPasteExpired(requestId);
        };
        finalPasteExpiryTimer.Start();
    }
    /// <summary>
    /// Safe to call repeatedly; the field is null afterwards.
    /// </summary>
    void StopFinalPasteExpiryTimer()
    {
        finalPasteExpiryTimer?.Stop();
        finalPasteExpiryTimer = null;
    }
    /// <summary>
    /// Clears the preview state like a cancel, then reports the expiry in the panel under the same
    /// request id, creating the panel if it does not exist yet.
    /// </summary>
    void ShowFinalPasteExpired(string requestId)
    {
        StopFinalPasteExpiryTimer();
        finalPastePreviewCapture = null;
        suppressFinalPasteReturnUntil = Environment.TickCount64 + 250;
        finalPasteWindow?.ClearAndHide();
        ShowError(requestId, "Paste approval expired. Review and try again.");
    }
    /// <summary>
    /// Describes the current foreground window. It returns null when there is no valid window, the
    /// process id is not positive, or the executable cannot be resolved.
    /// </summary>
    WindowsDestinationCapture? CaptureCurrentFinalPasteDestination()
    {
        var hwnd = NativeMethods.GetForegroundWindow();
        if (hwnd == IntPtr.Zero || !NativeMethods.IsWindow(hwnd)) return null;
        var pid = (int)NativeMethods.GetWindowProcessId(hwnd);
        var executable = WindowsFinalPasteDestinationAdapter.ExecutableForProcess(pid);
        // The pid check comes after ExecutableForProcess has already been called with that pid.
        if (pid <= 0 || executable is null) return null;
        var title = NativeMethods.GetWindowTitle(hwnd);
        var processName = GetProcessName((uint)pid);
        var bundleId = ResolveBundleId(hwnd, processName, title);
        if (IsOutlookBundle(bundleId))
        {
            // Outlook is captured as the trigger captured it: in its composer region, with the
            // composer's own recipient, so an unchanged window gives the same descriptor.
            var target = CapturePasteTarget(hwnd, pid, NativeMethods.GetCursorPoint(), bundleId, false);
            // When the focused target has no composer region, a visible Outlook composer region
            // found from the window and focused element is used instead.
            var (outlookRecipient, outlookContext) = CapturePasteTargetConversation(target with
            {
                ComposerRegion = target.ComposerRegion ?? CaptureVisibleOutlookComposerRegion(hwnd, target.FocusedElement)
            });
            return WindowsFinalPasteDestinationAdapter.Capture(hwnd, pid, executable, title, outlookRecipient, outlookContext);
        }
        // Non-Outlook windows get their recipient from the window and title, and only the text
        // part of the captured context is kept.
        var recipient = CaptureRecipientName(hwnd, bundleId, title);
        var context = CaptureContext(hwnd, bundleId, recipient).Text;
        return WindowsFinalPasteDestinationAdapter.Capture(hwnd, pid, executable, title, recipient, context);
    }
    /// <summary>
    /// Called by the state machine with the token from its own validation. Each later validation
    /// passes on the previous token: capture, then clipboardRevalidated, then postRevalidated, then
    /// attachmentRevalidated. After the clipboard is written, every exit schedules a restore.
    /// Failed means nothing was dispatched; Uncertain means keystrokes may have reached the window.
    /// </summary>
    PasteDispatch PasteFinalContent(FinalPasteWindowsDestination expected, object? revalidatedToken, string body,
        ImmutableArray<FinalPasteLocalAttachment> attachments, DateTimeOffset performBy)
    {
        if (revalidatedToken is not WindowsDestinationCapture capture)
            return PasteDispatch.Failed("destination_uncertain");
        var beforeClipboardDestination = CaptureCurrentFinalPasteDestination();
        var beforeClipboardValidation = WindowsFinalPasteDestinationAdapter.Validate(expected, capture, beforeClipboardDestination);
        if (!beforeClipboardValidation.IsValid || beforeClipboardValidation.RevalidatedToken is not WindowsDestinationCapture clipboardRevalidated)
            return PasteDispatch.Failed(beforeClipboardValidation.FailureCode ?? "destination_uncertain");
        // If the clipboard cannot be snapshotted, the paste still proceeds and the restore is
        // given null.
        IDataObject? previousClipboard = null;
        try { previousClipboard = System.Windows.Clipboard.GetDataObject(); }
        catch (Exception ex) { EmitLog("debug", "final paste clipboard snapshot skipped: " + ex.Message); }
        if (!TrySetClipboardText(body, out var failure))
        {
            EmitLog("warn", "final_paste_failed clipboard_write_failed detail=" + failure);
            return PasteDispatch.Failed("clipboard_write_failed");
        }
        // The sequence number right after our write lets the restore tell whether the clipboard
        // has changed since.
        var clipboardSequence = NativeMethods.GetClipboardSequence();
        var afterClipboardWrite = WindowsFinalPasteDestinationAdapter.Validate(expected, clipboardRevalidated, CaptureCurrentFinalPasteDestination());
        if (!afterClipboardWrite.IsValid || afterClipboardWrite.RevalidatedToken is not WindowsDestinationCapture postRevalidated)
        {
            ScheduleClipboardRestore(previousClipboard, clipboardSequence, body);
            return PasteDispatch.Failed(afterClipboardWrite.FailureCode ?? "destination_uncertain");
        }
        // The paste must leave ResultReportMargin before performBy. With a 2 s margin and
        // performBy 5 s away it goes on; with performBy 1 s away it fails.
        if (DateTimeOffset.UtcNow + FinalPasteStateMachine.ResultReportMargin >= performBy)
        {
            ScheduleClipboardRestore(previousClipboard, clipboardSequence, body);
            return PasteDispatch.Failed("perform_expired");
        }
        // The destination's value before the paste is the baseline the postcondition compares
        // against.
        var before = WindowsFinalPasteDestinationAdapter.ReadValue(postRevalidated);
        SuppressHotkeyRecognition(900);
        var sent = NativeMethods.SendCtrlV();
        // Zero posted events means nothing was typed, so the result is Failed. Any count other
        // than 4 means a partial or unexpected dispatch, so it is Uncertain.
        if (sent == 0) { ScheduleClipboardRestore(previousClipboard, clipboardSequence, body); return PasteDispatch.Failed("send_input_failed"); }
        if (sent != 4) { ScheduleClipboardRestore(previousClipboard, clipboardSequence, body); return PasteDispatch.Uncertain("paste_dispatch_uncertain"); }
        var verified = false;
        // Polls up to 8 times with 35 ms sleeps, about 280 ms at most, blocking the calling
        // thread. It gives up as soon as the foreground window changes.
        for (var attempt = 0; attempt < 8; attempt++)
        {
            if (NativeMethods.GetForegroundWindow() != postRevalidated.Hwnd)
            {
                ScheduleClipboardRestore(previousClipboard, clipboardSequence, body);
                return PasteDispatch.Uncertain("postcondition_unverified");
            }
            var currentValue = WindowsFinalPasteDestinationAdapter.ReadValue(postRevalidated);
            if (FinalPastePostcondition.IsVerified(before, currentValue, body))
            {
                verified = true;
                break;
            }
            Thread.Sleep(35);
        }
        if (!verified)
        {
            ScheduleClipboardRestore(previousClipboard, clipboardSequence, body);
            return PasteDispatch.Uncertain("postcondition_unverified");
        }
        // With no attachments, a verified text paste is the final outcome.
        if (attachments.IsEmpty) { ScheduleClipboardRestore(previousClipboard, clipboardSequence, body); return PasteDispatch.Pasted; }
        // A local text paste postcondition cannot prove remote upload completion or acceptance. Require a
        // fresh recipient-stability check immediately before changing the clipboard to the file payload.
        var beforeAttachmentClipboard = WindowsFinalPasteDestinationAdapter.Validate(expected, postRevalidated, CaptureCurrentFinalPasteDestination());
        if (!beforeAttachmentClipboard.IsValid || beforeAttachmentClipboard.RevalidatedToken is not WindowsDestinationCapture attachmentRevalidated)
        {
            ScheduleClipboardRestore(previousClipboard, clipboardSequence, body);
            return PasteDispatch.Failed(beforeAttachmentClipboard.FailureCode ?? "destination_uncertain");
        }
        if (DateTimeOffset.UtcNow + FinalPasteStateMachine.ResultReportMargin >= performBy)
        {
            ScheduleClipboardRestore(previousClipboard, clipboardSequence, body);
            return PasteDispatch.Failed("perform_expired");
        }
        // Checks that the stored attachment files still match before they go on the clipboard.
        if (!FinalPasteStateMachine.AttachmentFilesAreExact(attachments)) { ScheduleClipboardRestore(previousClipboard, clipboardSequence, body); return PasteDispatch.Failed("stored_attachment_mismatch"); }
        if (!TrySetClipboardFiles(attachments.Select(attachment => attachment.LocalPath), out var filesFailure))
        {
            EmitLog("warn", "final_paste_failed file_clipboard_write_failed");
            ScheduleClipboardRestore(previousClipboard, clipboardSequence, body);
            return PasteDispatch.Failed("attachment_clipboard_write_failed");
        }
        var attachmentClipboardSequence = NativeMethods.GetClipboardSequence();
        var afterAttachmentClipboard = WindowsFinalPasteDestinationAdapter.Validate(expected, attachmentRevalidated, CaptureCurrentFinalPasteDestination());
        // Only validity is checked here, because the token is not needed after this point.
        if (!afterAttachmentClipboard.IsValid)
        {
            ScheduleClipboardRestore(previousClipboard, attachmentClipboardSequence);
            return PasteDispatch.Failed(afterAttachmentClipboard.FailureCode ?? "destination_uncertain");
        }
        SuppressHotkeyRecognition(900);
        var attachmentSent = NativeMethods.SendCtrlV();
        // Restoration is scheduled right after the keystroke, against the file clipboard's
        // sequence number and without the body text.
        ScheduleClipboardRestore(previousClipboard, attachmentClipboardSequence);
        if (attachmentSent == 0) return PasteDispatch.Failed("attachment_send_input_failed");
        // Destination processes may read the file clipboard asynchronously after the keystroke. Do not
        // inspect or remove the file payload here; bounded restoration may change the text clipboard only.
        return PasteDispatch.Uncertain(attachmentSent == 4 ? "attachment_postcondition_unverified" : "attachment_dispatch_uncertain");
    }
    /// <summary>
    /// Hiding the flow also cancels any pending final-paste preview.
    /// </summary>
    void HideFlow()
    {
        flow?.Hide();
        CancelFinalPastePreview();
    }
    static bool IsZeroAnchor(NativePoint point) => point.X == 0 && point.Y == 0;
    /// <summary>
    /// The progress overlay is created on first use.
    /// </summary>
    void ShowProgress(string requestId, List<ProgressItem> items)
    {
        progress ??= new(Emit, AllowsAcceptanceEffect);
        progress.ShowProgress(requestId, items);
    }
    /// <summary>
    /// Request state is forgotten only after a successful paste, so a failed attempt keeps its
    /// target and anchor for a retry.
    /// </summary>
    PasteResult PasteCandidate(string requestId, string text)
    {
        if (!AllowsAcceptanceEffect(NativeAcceptanceEffect.Paste))
            return PasteResult.Fail("acceptance_safe_mode", "Paste is disabled during native acceptance.", 0, false, 0, false);
        var result = PasteText(text, requestId);
        if (result.Success)
        {
            pasteTargets.Remove(requestId);
            requestAnchors.Remove(requestId);
        }
        return result;
    }
    /// <summary>
    /// Types into whatever has focus using Unicode SendInput, with no clipboard involved. The
    /// request's target and anchor are dropped up front, whatever the outcome.
    /// </summary>
    PasteResult PasteApprovedReviewAtCurrentFocus(string requestId, string text)
    {
        if (string.IsNullOrEmpty(text)) return PasteResult.Fail("empty_text", "No text to insert.", 0, false, 0, false);
        pasteTargets.Remove(requestId);
        requestAnchors.Remove(requestId);
        EmitLog("info", $"review_current_focus_unicode_insert request={requestId} chars={text.Length}");
        SuppressHotkeyRecognition(900);
        // The overlays are hidden before the keystrokes are sent.
        panel?.Hide();
        flow?.Hide();
        var sent = NativeMethods.SendUnicodeText(text);
        var foreground = NativeMethods.GetWindowProcessId(NativeMethods.GetForegroundWindow());
        // Each UTF-16 unit takes a down and an up event. For example, "hi" expects 4.
        var expected = text.Length * 2;
        if (sent != expected) return PasteResult.Fail("send_input_failed", $"SendInput posted {sent}/{expected}; last_error={NativeMethods.LastError()}", sent, foreground != 0, foreground, false);
        return PasteResult.Ok(sent, foreground != 0, foreground, false);
    }
    /// <summary>
    /// Does nothing when no paste target was recorded for the request.
    /// </summary>
    void RestoreCursorHost(string requestId)
    {
        if (!pasteTargets.TryGetValue(requestId, out var target)) return;
        FocusPasteTarget(target);
    }
    /// <summary>
    /// False when the target is unknown or its window is gone. When the overlay owns keyboard focus
    /// the foreground is not checked; otherwise the foreground window and process must match the
    /// target and its thread check must pass.
    /// </summary>
    bool IsCursorReviewDestinationCurrent(string requestId, bool overlayOwnsKeyboardFocus)
    {
        if (!pasteTargets.TryGetValue(requestId, out var target) || !IsPasteTargetWindowAlive(target)) return false;
        if (overlayOwnsKeyboardFocus) return true;
        var foreground = NativeMethods.GetForegroundWindow();
        if (foreground != target.Hwnd || (int)NativeMethods.GetWindowProcessId(foreground) != target.Pid) return false;
        return IsPasteTargetThreadCurrent(target);
    }
    /// <summary>
    /// Scans process main windows and returns a paste target for the first one whose bundle family
    /// matches. Processes whose handle cannot be read are skipped. A failure of the whole scan is
    /// logged at debug level and gives null.
    /// </summary>
    PasteTarget? CapturePasteTargetForBundle(string targetBundleId, NativePoint restorePoint)
    {
        try
        {
            foreach (var process in Process.GetProcesses())
            {
                IntPtr hwnd;
                try { hwnd = process.MainWindowHandle; }
                catch { continue; }
                if (hwnd == IntPtr.Zero || !NativeMethods.IsWindow(hwnd)) continue;
                var pid = NativeMethods.GetWindowProcessId(hwnd);
                var title = NativeMethods.GetWindowTitle(hwnd);
                var bundle = ResolveBundleId(hwnd, GetProcessName(pid), title);
                if (BundleIdsEquivalent(bundle, targetBundleId))
                    return CapturePasteTarget(hwnd, (int)pid, restorePoint, bundle, ShouldClickBeforePaste(bundle));
            }
        }
        catch (Exception ex) { EmitLog("debug", "target bundle resolve skipped: " + ex.Message); }
        return null;
    }
    private static bool BundleIdsEquivalent(string left, string right)
        => NormalizeBundleFamily(left) == NormalizeBundleFamily(right);
    /// <summary>
    /// Trims, lowercases, drops a trailing .exe, turns slashes into dots, then folds known aliases.
    /// For example, " HxOutlook.exe " becomes "hxoutlook", then "outlook"; unknown names pass
    /// through normalized.
    /// </summary>
    private static string NormalizeBundleFamily(string value)
    {
        var normalized = value.Trim().ToLowerInvariant();
        if (normalized.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            normalized = normalized[..^4];
        normalized = normalized.Replace('\\', '.').Replace('/', '.');
        return normalized switch
        {
            "com.tencent.xinwechat" or "wechat" or "weixin" or "wechatappex" => "wechat",
            "net.whatsapp.whatsapp" or "whatsapp" or "whatsapp.root" => "whatsapp",
            "com.microsoft.outlook" or "outlook" or "olk" or "hxoutlook" => "outlook",
            _ => normalized
        };
    }
}
