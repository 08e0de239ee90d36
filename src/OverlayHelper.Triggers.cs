/*
 * Builds the trigger for a cursor or action request from a window capture and turns it into wire
 * payloads. A seed and a prepared capture are combined into a Trigger. Without a screenshot, the
 * recipient, conversation identity, paste destination and workspace observation are re-read from
 * the live window. Context capture tries sources in a fixed order: visible chat capture, UI
 * Automation text from the focused element and the window tree, a raw-view tree walk, then OCR.
 * Chat apps end on an OCR conversation snapshot, and a WeChat hybrid pairs UIA lines with OCR
 * speaker geometry. Evidence objects grade each context as strong, medium or weak.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows.Automation;

namespace MelsaTra;

internal sealed partial class OverlayHelper {
    /// <summary>
    /// Waits up to timeoutMs for the preparation task. It returns null on timeout, and also when
    /// the task faulted or was canceled, because GetResult rethrows and the catch swallows it. A
    /// task that times out keeps running; its result is just not used by this call.
    /// </summary>
    private static VisualTriggerPreparation? WaitForVisualTriggerPreparation(
        Task<VisualTriggerPreparation> task,
        int timeoutMs
    ) {
        try {
            return task.Wait(timeoutMs) ? task.GetAwaiter().GetResult() : null;
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Fallback preparation built only from the seed. It has no recipient, no bindings and no
    /// context text, and its context source is "unknown". FinishTrigger therefore has just the
    /// seed's window, process, bundle, point and click-before-paste flag to work with.
    /// </summary>
    private static VisualTriggerPreparation BareVisualTriggerPreparation(TriggerSeed seed) {
        return new VisualTriggerPreparation(
            null,
            new PasteTarget(seed.Hwnd, seed.Pid, seed.BundleId, null, IntPtr.Zero, seed.Point, ShouldClickBeforePaste(seed.BundleId)),
            null,
            new CapturedContext(null, "unknown", null, null),
            null,
            null,
            null
        );
    }

    /// <summary>
    /// Merges the seed, an optional screenshot and the preparation into a Trigger. With a
    /// screenshot, the preparation's recipient and bindings are used as they are, and every
    /// live-window step below is skipped. Without one, the Outlook recipient, conversation
    /// identity, final-paste destination and workspace observation are all recomputed against
    /// seed.Hwnd.
    /// </summary>
    private Trigger FinishTrigger(
        TriggerSeed seed,
        WindowsActiveWindowScreenshot? visualScreenshot,
        VisualTriggerPreparation preparation
    ) {
        var recipientName = preparation.RecipientName;
        var pasteTarget = preparation.PasteTarget;
        var outlookComposerRegion = preparation.ContextComposerRegion;
        var preparedContext = preparation.Context;
        var capturedContextText = preparedContext.Text;

        string? outlookComposerRecipient = null;
        // For Outlook without a screenshot, the composer recipient is read through automation
        // first and by OCR of the prepared composer region second. The resolved name then replaces
        // the preparation's recipient for every later step.
        if (visualScreenshot is null && IsOutlookBundle(seed.BundleId)) {
            outlookComposerRecipient = CaptureOutlookComposerRecipient(seed.Hwnd)
                ?? CaptureOutlookComposerRecipientFromOcr(seed.Hwnd, outlookComposerRegion);
            recipientName = ResolveOutlookRecipientName(outlookComposerRecipient, capturedContextText);
        }

        var contextEvidence = preparedContext.Evidence;
        // Outlook OCR context with no evidence of its own gets header-based evidence. The raw
        // composer recipient is preferred over the resolved name when matching To lines. If that
        // builder returns null, the generic text grading at the end is used instead.
        if (contextEvidence is null && IsOutlookBundle(seed.BundleId) && preparedContext.Source == "ocr") {
            contextEvidence = BuildOutlookContextEvidenceWireObject(capturedContextText, outlookComposerRecipient ?? recipientName);
        }

        // Conversation identity must be settled before the with-expression below, because the
        // paste target carries it. Visual triggers reuse the values computed during preparation
        // instead of querying the window again.
        var conversationIdentity = visualScreenshot is null
            ? (
                recipientBinding: ComputeRecipientBinding(seed.BundleId, recipientName),
                threadBinding: CapturePlatformConversationThreadBinding(seed.Hwnd, seed.BundleId, recipientName),
                conversationAnchor: ComputeConversationAnchor(capturedContextText)
            )
            : (
                recipientBinding: preparation.RecipientBinding,
                threadBinding: preparation.ThreadBinding,
                conversationAnchor: preparation.ConversationAnchor
            );
        // A record copy with the bindings replaced; the preparation's own PasteTarget is not
        // modified.
        pasteTarget = pasteTarget with {
            RecipientBinding = conversationIdentity.recipientBinding,
            ThreadBinding = conversationIdentity.threadBinding,
            ConversationAnchor = conversationIdentity.conversationAnchor
        };
        FinalPasteWindowsDestination? finalPasteWindowsDestinationDescriptor = null;
        if (visualScreenshot is null) {
            // No descriptor is produced when the process executable can't be resolved; the field
            // then stays null in the trigger.
            var executable = WindowsFinalPasteDestinationAdapter.ExecutableForProcess(seed.Pid);
            var destinationCapture = executable is null
                ? null
                : WindowsFinalPasteDestinationAdapter.Capture(
                    seed.Hwnd,
                    seed.Pid,
                    executable,
                    seed.WindowTitle,
                    recipientName,
                    capturedContextText
                );
            finalPasteWindowsDestinationDescriptor = destinationCapture?.Descriptor;
        }

        Dictionary<string, object?>? workspaceObservation = null;
        // The observation needs the window rectangle, so if GetWindowRect fails no observation is
        // built. Bounds are origin plus size; for example, Left 100 and Right 1380 give a width of
        // 1280.
        if (visualScreenshot is null && NativeMethods.GetWindowRect(seed.Hwnd, out var activeWindowRect)) {
            var width = activeWindowRect.Right - activeWindowRect.Left;
            var height = activeWindowRect.Bottom - activeWindowRect.Top;
            workspaceObservation = WindowsWorkspaceObservationAdapter.BuildUiaActiveWindow(
                config.ScreenObservationEnabled,
                seed.RequestId,
                seed.BundleId,
                seed.Pid,
                seed.Hwnd.ToInt64(),
                seed.WindowTitle,
                capturedContextText,
                preparedContext.Source,
                new WindowsObservationBounds(
                    activeWindowRect.Left,
                    activeWindowRect.Top,
                    width,
                    height
                ),
                DateTimeOffset.UtcNow,
                preparedContext.ObservationCapture
            );
        }

        // When no evidence was prepared, the generic text grading is used, and chat bundles also
        // require You:/Them: speaker lines.
        return new Trigger(
            seed.RequestId,
            seed.BundleId,
            seed.Pid,
            seed.Point,
            capturedContextText,
            recipientName,
            pasteTarget,
            finalPasteWindowsDestinationDescriptor,
            contextEvidence ?? BuildTextContextEvidenceWireObject(
                preparedContext.Source,
                capturedContextText,
                recipientName,
                IsChatBundle(seed.BundleId)
            ),
            workspaceObservation,
            visualScreenshot
        );
    }

    /// <summary>
    /// Wire form of a screenshot. window_title is added only when it has visible text, so a blank
    /// title leaves the key out instead of sending an empty value.
    /// </summary>
    internal static Dictionary<string, object?> BuildVisualScreenshotWireContext(
        WindowsActiveWindowScreenshot screenshot
    ) {
        var wireContext = new Dictionary<string, object?> {
            ["version"] = "welravik-visual-draft/v1",
            ["image_data_url"] = screenshot.ImageDataUrl,
            ["mime_type"] = screenshot.MimeType,
            ["byte_size"] = screenshot.ByteSize,
            ["width"] = screenshot.Width,
            ["height"] = screenshot.Height,
            ["scale_factor"] = screenshot.ScaleFactor,
            ["host_os"] = "windows",
            ["app_id"] = screenshot.AppId,
            ["window_id"] = screenshot.WindowId,
            ["logical_bounds"] = new {
                x = screenshot.LogicalBounds.X,
                y = screenshot.LogicalBounds.Y,
                width = screenshot.LogicalBounds.Width,
                height = screenshot.LogicalBounds.Height
            },
            ["captured_at"] = screenshot.CapturedAt,
            ["fingerprint"] = screenshot.Fingerprint
        };
        if (!string.IsNullOrWhiteSpace(screenshot.WindowTitle)) {
            wireContext["window_title"] = screenshot.WindowTitle;
        }
        return wireContext;
    }

    /// <summary>
    /// Produces two shapes. Without a screenshot it is a "mouse_event" object whose text, snapshot
    /// and recipient fields are always set, even when null. With a screenshot it is a dictionary
    /// where context_text and recipient_name appear only when non-blank, and context_snapshot is
    /// never included. screen_id is fixed at 1.
    /// </summary>
    internal static object BuildCursorTriggerWirePayload(Trigger trigger) {
        if (trigger.VisualScreenshot is null) {
            return new {
                type = "mouse_event",
                request_id = trigger.RequestId,
                bundle_id = trigger.BundleId,
                pid = trigger.Pid,
                point = new { x = trigger.Point.X, y = trigger.Point.Y },
                screen_id = 1,
                context_text = trigger.ContextText,
                context_snapshot = trigger.ContextSnapshot,
                recipient_name = trigger.RecipientName
            };
        }

        var wireContext = BuildVisualScreenshotWireContext(trigger.VisualScreenshot);
        var payload = new Dictionary<string, object?> {
            ["type"] = "visual_draft_trigger",
            ["request_id"] = trigger.RequestId,
            ["bundle_id"] = trigger.BundleId,
            ["pid"] = trigger.Pid,
            ["point"] = new { x = trigger.Point.X, y = trigger.Point.Y },
            ["screen_id"] = 1,
            ["visual_context"] = wireContext
        };
        if (!string.IsNullOrWhiteSpace(trigger.ContextText)) {
            payload["context_text"] = trigger.ContextText;
        }
        if (!string.IsNullOrWhiteSpace(trigger.RecipientName)) {
            payload["recipient_name"] = trigger.RecipientName;
        }
        return payload;
    }

    /// <summary>
    /// Base fields are always sent. A screenshot replaces all text context; otherwise text,
    /// snapshot, recipient and workspace observation are each added only when present. Context text
    /// and snapshot are not sent alongside a screenshot.
    /// </summary>
    internal static Dictionary<string, object?> BuildActionTriggerWirePayload(Trigger trigger) {
        var payload = new Dictionary<string, object?> {
            ["type"] = "action_trigger",
            ["request_id"] = trigger.RequestId,
            ["bundle_id"] = trigger.BundleId,
            ["pid"] = trigger.Pid,
            ["point"] = new { x = trigger.Point.X, y = trigger.Point.Y },
            ["screen_id"] = 1
        };

        if (trigger.VisualScreenshot is not null) {
            payload["visual_context"] = BuildVisualScreenshotWireContext(trigger.VisualScreenshot);
        } else {
            if (!string.IsNullOrWhiteSpace(trigger.ContextText)) {
                payload["context_text"] = trigger.ContextText;
            }
            if (trigger.ContextSnapshot is not null) {
                payload["context_snapshot"] = trigger.ContextSnapshot;
            }
            if (!string.IsNullOrWhiteSpace(trigger.RecipientName)) {
                payload["recipient_name"] = trigger.RecipientName;
            }
            if (trigger.WorkspaceObservation is not null) {
                payload["workspace_observation"] = trigger.WorkspaceObservation;
            }
        }

        return payload;
    }

    /// <summary>
    /// A finished capture counts only if its generation still equals the current one. For example,
    /// a completed generation of 4 against a current 5 is stale.
    /// </summary>
    internal static bool IsLatestCapture(long completedGeneration, long currentGeneration) {
        return completedGeneration == currentGeneration;
    }

    /// <summary>
    /// Grades text context by counting what is missing: text, a recipient and, when required and
    /// text exists, speaker labels. Zero reasons give "strong" at 0.9, one gives "medium" at 0.6,
    /// and two or more give "weak" at 0.0. For example, chat text with no You:/Them: lines but a
    /// known recipient produces one reason, so "medium" at 0.6.
    /// </summary>
    internal static object? BuildTextContextEvidenceWireObject(
        string source,
        string? contextText,
        string? recipientName,
        bool requireSpeakerAttribution = false
    ) {
        var reasons = new List<string>();
        if (string.IsNullOrWhiteSpace(contextText)) {
            reasons.Add("conversation_text_missing");
        }

        if (string.IsNullOrWhiteSpace(recipientName)) {
            reasons.Add("active_conversation_missing");
        }

        // (?m) makes ^ match at every line start, so one line such as "Them: hi" satisfies the
        // check; the label needs whitespace after the colon.
        if (
            requireSpeakerAttribution &&
            !string.IsNullOrWhiteSpace(contextText) &&
            !Regex.IsMatch(contextText!, "(?m)^(?:You|Them):\\s+")
        ) {
            reasons.Add("speaker_attribution_missing");
        }

        var confidence = reasons.Count switch {
            0 => 0.9,
            1 => 0.6,
            _ => 0.0
        };
        var status = reasons.Count switch {
            0 => "strong",
            1 => "medium",
            _ => "weak"
        };

        // capture_mode names the capture method only for OCR sources; every other source carries
        // null.
        return new {
            version = "welravik-context/v1",
            source,
            capture_mode = source == "ocr" ? "windows_graphics_capture" : null,
            evidence_status = status,
            evidence_confidence = confidence,
            diagnostic_reason_codes = reasons.ToArray()
        };
    }

    /// <summary>
    /// Builds single-message evidence from Outlook OCR header text by collecting To recipients and
    /// deciding who sent the mail. It returns null on blank text, when no recipient follows any To
    /// label, or when the speaker stays undecided.
    /// </summary>
    internal static object? BuildOutlookContextEvidenceWireObject(string? contextText, string? composerRecipient) {
        if (string.IsNullOrWhiteSpace(contextText)) {
            return null;
        }

        // Turning \r into \n means CRLF produces empty lines, which the length filter then drops.
        var lines = contextText
            .Replace("\r", "\n", StringComparison.Ordinal)
            .Split('\n')
            .Select(NormalizeContextLine)
            .Where(line => line.Length > 0)
            .ToList();
        var speakerRecipients = new List<string>();
        for (var index = 0; index < lines.Count; index++) {
            var line = lines[index];
            if (!line.Equals("To", StringComparison.OrdinalIgnoreCase) &&
                !line.StartsWith("To:", StringComparison.OrdinalIgnoreCase)) {
                continue;
            }
            // "To: x" yields x after the first colon. A bare "To" has no colon and yields "", so
            // does "To:" with nothing after it; both then fall back to the next line, and only if
            // it looks like a composer recipient.
            var labelSeparatorIndex = line.IndexOf(':');
            var recipient = labelSeparatorIndex >= 0 ? line[(labelSeparatorIndex + 1)..].Trim() : "";
            if (recipient.Length > 0) {
                speakerRecipients.Add(recipient);
            } else if (index + 1 < lines.Count && IsLikelyOutlookComposerRecipientText(lines[index + 1])) {
                speakerRecipients.Add(lines[index + 1]);
            }
        }

        if (speakerRecipients.Count == 0) {
            return null;
        }

        string? speaker = null;
        // A To of "You" means the mail was addressed to the user, so the other party wrote it.
        // Otherwise the mail is the user's own when any To recipient matches the composer
        // recipient after NormalizeOutlookHeaderRecipient on both sides.
        if (speakerRecipients.Any(recipient => recipient.Equals("You", StringComparison.OrdinalIgnoreCase))) {
            speaker = "Them";
        } else {
            var normalizedComposerRecipient = NormalizeOutlookHeaderRecipient(composerRecipient);
            if (normalizedComposerRecipient.Length > 0 &&
                speakerRecipients.Select(NormalizeOutlookHeaderRecipient).Any(recipient => recipient == normalizedComposerRecipient)) {
                speaker = "You";
            }
        }
        // With neither rule matching, the header can't be attributed, and no evidence is returned
        // rather than a guess.
        if (speaker is null) {
            return null;
        }

        // The whole trimmed OCR text becomes one message at a fixed strong confidence of 0.9.
        var boundedText = contextText.Trim();
        return new {
            version = "welravik-context/v1",
            source = "ocr",
            capture_mode = "windows_graphics_capture",
            source_kind = "windows_outlook_mail_header",
            evidence_status = "strong",
            evidence_confidence = 0.9,
            message_count = 1,
            messages = new[] {
                new { speaker, text = boundedText, confidence = 0.9 }
            },
            diagnostic_reason_codes = Array.Empty<string>()
        };
    }

    /// <summary>
    /// Matching key for header recipients: the first email-shaped token if there is one, else the
    /// whole normalized line. Quotes and angle brackets are stripped and the result is lowercased.
    /// Null or blank input gives "", which the caller treats as no match.
    /// </summary>
    private static string NormalizeOutlookHeaderRecipient(string? value) {
        var compact = NormalizeContextLine(value ?? "");
        if (compact.Length == 0) {
            return "";
        }
        var email = Regex.Match(compact, @"[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}", RegexOptions.IgnoreCase);
        var candidate = email.Success ? email.Value : compact;
        return candidate.Trim().Trim('"', '<', '>').ToLowerInvariant();
    }

    /// <summary>
    /// Reads a finished trigger task without throwing. A fault is logged with its base exception
    /// message, and cancellation returns false without a log. Result is read only after both
    /// checks; if the task is still running, Result waits for it.
    /// </summary>
    private bool TryCompleteTrigger(Task<Trigger> task, out Trigger? trigger) {
        trigger = null;
        if (task.IsFaulted) {
            EmitLog("warn", "trigger_capture_failed " + task.Exception?.GetBaseException().Message);
            return false;
        }
        if (task.IsCanceled) {
            return false;
        }

        trigger = task.Result;
        return true;
    }

    /// <summary>
    /// Any failure, for example a process that has already exited, or a blank process name gives
    /// "unknown.exe". Otherwise ".exe" is appended to the name.
    /// </summary>
    private string GetProcessName(uint pid) {
        try {
            using var process = Process.GetProcessById((int)pid);
            return string.IsNullOrWhiteSpace(process.ProcessName) ? "unknown.exe" : $"{process.ProcessName}.exe";
        } catch {
            return "unknown.exe";
        }
    }

    /// <summary>
    /// Bundle ids are executable names with ".exe" ensured. A WebView2 host window titled
    /// "WhatsApp" with a Chromium widget class is reported as "WhatsApp.Root.exe", so it takes the
    /// WhatsApp paths everywhere else.
    /// </summary>
    private static string ResolveBundleId(IntPtr hwnd, string processName, string title) {
        var bundleId = processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? processName : $"{processName}.exe";
        return IsWhatsAppWebViewHost(bundleId, title, NativeMethods.GetWindowClassName(hwnd))
            ? "WhatsApp.Root.exe"
            : bundleId;
    }

    private static bool IsWhatsAppWebViewHost(string bundleId, string title, string className) {
        if (!bundleId.Equals("msedgewebview2.exe", StringComparison.OrdinalIgnoreCase)) {
            return false;
        }
        if (!title.Trim().Equals("WhatsApp", StringComparison.OrdinalIgnoreCase)) {
            return false;
        }
        // The title check trims and ignores case; either a top-level Chromium widget class or the
        // render-host class qualifies.
        return className.StartsWith("Chrome_WidgetWin_", StringComparison.OrdinalIgnoreCase) ||
               className.Equals("Chrome_RenderWidgetHostHWND", StringComparison.OrdinalIgnoreCase);
    }

    private bool IsAllowed(string bundleId) => allowlist.Contains(bundleId);

    /// <summary>
    /// Adds the trimmed value, its form without ".exe" ([..^4] drops those four characters), and
    /// any configured aliases for the value. For example, "Foo.exe" allows both "Foo.exe" and
    /// "Foo". Blank input adds nothing.
    /// </summary>
    private void AddAllowlistAlias(string value) {
        var trimmed = value.Trim();
        if (trimmed.Length == 0) {
            return;
        }

        allowlist.Add(trimmed);
        if (trimmed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) {
            allowlist.Add(trimmed[..^4]);
        }

        if (macBundleAliases.TryGetValue(trimmed, out var aliases)) {
            foreach (var alias in aliases) {
                allowlist.Add(alias);
            }
        }
    }

    /// <summary>
    /// Returns the first usable context, tagged with its source. Non-WhatsApp chat apps try visible
    /// capture first. UIA text is then accepted unless the app is WeChat. Non-chat apps retry with
    /// a raw-view walk. Chat apps end on an OCR snapshot even when it is empty, and other apps try
    /// fallback OCR. Outlook then gets empty text, while other apps keep the UIA text. Any
    /// exception gives null text with source "unknown".
    /// </summary>
    private CapturedContext CaptureContext(
        IntPtr hwnd,
        string bundleId,
        string? recipientName,
        ComposerCaptureRegion? composerRegion = null,
        bool collectWorkspaceObservation = false
    ) {
        try {
            // With no automation root, the method returns at once with no text and no observation.
            var root = AutomationElement.FromHandle(hwnd);
            if (root is null) {
                return new CapturedContext(null, "unknown", null);
            }
            WindowsObservationElementCapture? observationCapture = null;
            var observationCaptureAttempted = false;
            // Lazily captures the workspace observation at most once per call, and only when
            // requested. Every return after this point calls it, so the observation is attached
            // whichever source wins.
            WindowsObservationElementCapture? WorkspaceObservationCapture() {
                if (!collectWorkspaceObservation || observationCaptureAttempted) {
                    return observationCapture;
                }

                observationCaptureAttempted = true;
                observationCapture = CaptureWorkspaceObservationFromAutomation(hwnd, root);
                return observationCapture;
            }

            // WhatsApp skips visible capture and goes through the tree walk and OCR snapshot path.
            if (IsChatBundle(bundleId) && !IsWhatsAppBundle(bundleId)) {
                var visible = CaptureVisibleConversationContext(hwnd, root, bundleId, recipientName);
                if (visible is not null) {
                    EmitLog("info", $"context_capture_visible_chat source={visible.Source} chars={visible.Text?.Length ?? 0}");
                    EmitCaptureDebug("context_capture_visible_chat", visible.Text);
                    // A visible capture's own observation wins; the lazy capture only fills in
                    // when it has none.
                    return visible with { ObservationCapture = visible.ObservationCapture ?? WorkspaceObservationCapture() };
                }
            }

            var pieces = new List<string>();
            var nodeCount = 0;
            try {
                // The focused subtree is walked before the window root, so its text comes first in
                // the joined page text. Both walks pass the same nodeCount by reference.
                var focused = AutomationElement.FocusedElement;
                // Skip focus that belongs to this helper's own windows.
                if (focused is not null && focused.Current.ProcessId != Environment.ProcessId) {
                    AddElementText(focused, pieces);
                    WalkAutomation(focused, pieces, ref nodeCount, 0, maxSeen: 180, maxDepth: 8);
                }
            } catch {
                // Some apps deny focused-element inspection even when normal tree walking works.
            }

            WalkAutomation(root, pieces, ref nodeCount, 0, maxSeen: 180, maxDepth: 8);
            // \r is removed so element text with CRLF doesn't leave carriage returns in the joined
            // context.
            var pageText = string.Join("\n", pieces).Replace("\r", "").Trim();
            EmitCaptureDebug("context_capture_uia", pageText);
            var screenUsefulContext = PrepareCapturedContextForModel(pageText, bundleId, recipientName);
            // WeChat never accepts plain UIA text. New Outlook accepts it only with a From/To pair
            // and a body line, and other chat apps are always rejected here.
            if (!IsWeChatBundle(bundleId) && ShouldAcceptUiaContext(bundleId, screenUsefulContext, recipientName)) {
                return new CapturedContext(
                    screenUsefulContext,
                    "uia",
                    null,
                    WorkspaceObservationCapture()
                );
            }

            if (!IsChatBundle(bundleId)) {
                var rawPieces = new List<string>();
                var rawNodeCount = 0;
                // Retry for non-chat apps over the raw view, which includes elements the control
                // view hides, with far larger limits: 1600 nodes and depth 16 instead of 180 and
                // 8.
                WalkAutomation(root, rawPieces, ref rawNodeCount, 0, TreeWalker.RawViewWalker, 1600, 16);
                var rawText = string.Join("\n", rawPieces).Replace("\r", "").Trim();
                EmitCaptureDebug("context_capture_uia_raw", rawText);
                var rawUsefulContext = PrepareCapturedContextForModel(rawText, bundleId, recipientName);
                if (ShouldAcceptUiaContext(bundleId, rawUsefulContext, recipientName)) {
                    EmitLog("info", $"context_capture_uia_raw_success chars={rawUsefulContext.Length}");
                    return new CapturedContext(
                        rawUsefulContext,
                        "uia_raw",
                        null,
                        WorkspaceObservationCapture()
                    );
                }
            }

            // Chat apps never reach generic OCR or the UIA fallback; they return from this block
            // either way. A snapshot that fails the usability gate still sends its evidence, with
            // empty text.
            if (IsChatBundle(bundleId)) {
                var conversation = CaptureChatOcrContext(hwnd, bundleId, recipientName);
                if (conversation is not null) {
                    EmitConversationSnapshot(conversation);
                    var conversationContext = GetUsableChatConversationContext(conversation);
                    if (!string.IsNullOrWhiteSpace(conversationContext)) {
                        return new CapturedContext(
                            conversationContext,
                            "ocr",
                            conversation.ToContextEvidenceWireObject(),
                            WorkspaceObservationCapture()
                        );
                    }
                    EmitLog("warn", "context_capture_ocr_rejected confidence_gate");
                } else {
                    EmitLog("warn", "context_capture_ocr_unavailable structured_chat bundle=" + bundleId);
                }
                return new CapturedContext(
                    "",
                    "ocr",
                    conversation?.ToContextEvidenceWireObject(),
                    WorkspaceObservationCapture()
                );
            }

            // Generic OCR, optionally limited to the composer region, for apps whose UIA attempts
            // were rejected.
            var ocrText = CaptureFallbackOcrContext(hwnd, bundleId, composerRegion);
            if (!string.IsNullOrWhiteSpace(ocrText)) {
                EmitCaptureDebug("context_capture_ocr", ocrText);
                var ocrUsefulContext = PrepareCapturedContextForModel(ocrText, bundleId, recipientName);
                if (HasUsefulConversationText(ocrUsefulContext, recipientName)) {
                    EmitLog("info", $"context_capture_ocr_success chars={ocrUsefulContext.Length}");
                    return new CapturedContext(
                        ocrUsefulContext,
                        "ocr",
                        null,
                        WorkspaceObservationCapture()
                    );
                }
            }

            // Outlook gets empty text with source "unknown" instead of the rejected UIA text.
            if (IsChatBundle(bundleId) || IsOutlookBundle(bundleId)) {
                EmitLog("warn", "context_capture_no_useful_text");
                return new CapturedContext("", "unknown", null, WorkspaceObservationCapture());
            }

            // Remaining apps keep the UIA text even though it failed acceptance, and it is still
            // tagged "uia".
            return new CapturedContext(
                screenUsefulContext,
                "uia",
                null,
                WorkspaceObservationCapture()
            );
        } catch (Exception ex) {
            EmitLog("warn", "uia capture failed: " + ex.Message);
            return new CapturedContext(null, "unknown", null);
        }
    }

    /// <summary>
    /// New Outlook uses its own header-and-body test. Otherwise chat apps never accept UIA text,
    /// and other apps need useful conversation text.
    /// </summary>
    internal static bool ShouldAcceptUiaContext(string bundleId, string? contextText, string? recipientName) {
        if (IsNewOutlookBundle(bundleId)) {
            return IsReliableOutlookSemanticContext(contextText);
        }
        return !IsChatBundle(bundleId) && HasUsefulConversationText(contextText, recipientName);
    }

    /// <summary>
    /// Pairs visible UIA message lines, which supply the text, with an OCR geometry snapshot, which
    /// supplies the speaker. Each line is matched greedily to its most similar unused You/Them
    /// message. It needs a recipient, at least two plausible lines and two attributed messages. The
    /// result is accepted only when two or more lines match at 0.62 or more, they cover at least
    /// half the lines, and both speakers appear.
    /// </summary>
    internal static CapturedContext? BuildWeChatUiaHybridContext(
        IEnumerable<string> visibleMessageLines,
        ConversationSnapshot? geometrySnapshot,
        string? recipientName
    ) {
        if (geometrySnapshot is null || string.IsNullOrWhiteSpace(recipientName)) {
            return null;
        }

        var visibleLines = visibleMessageLines
            .Select(NormalizeContextLine)
            .Where(line => IsLikelyConversationContextLine(line, "Weixin.exe", recipientName))
            .ToArray();
        if (visibleLines.Length < 2) {
            return null;
        }

        // Original snapshot indexes are kept so that each geometry message can be claimed by at
        // most one visible line.
        var messages = geometrySnapshot.Messages
            .Select((message, index) => (message, index))
            .Where(item => item.message.Speaker is "You" or "Them")
            .ToArray();
        if (messages.Length < 2) {
            return null;
        }

        var usedGeometryIndexes = new HashSet<int>();
        var matches = new List<(string Text, ConversationMessage Message, double Similarity)>();
        foreach (var visibleLine in visibleLines) {
            var bestIndex = -1;
            var bestSimilarity = 0.0;
            ConversationMessage? bestMessage = null;
            foreach (var item in messages) {
                if (usedGeometryIndexes.Contains(item.index)) {
                    continue;
                }
                var similarity = WeChatMessageTextSimilarity(visibleLine, item.message.Text);
                // The strict comparison keeps the earlier message on ties, and a similarity of 0
                // never selects anything.
                if (similarity <= bestSimilarity) {
                    continue;
                }
                bestIndex = item.index;
                bestSimilarity = similarity;
                bestMessage = item.message;
            }
            if (bestMessage is null || bestSimilarity < 0.62) {
                continue;
            }
            usedGeometryIndexes.Add(bestIndex);
            matches.Add((visibleLine, bestMessage, bestSimilarity));
        }

        // For example, 5 visible lines with 3 matches give a coverage of 0.6, which passes the 0.5
        // gate and earns 0.78; 4 of 5 give 0.8 and earn 0.86.
        var coverage = (double)matches.Count / Math.Max(1, visibleLines.Length);
        if (matches.Count < 2 || coverage < 0.5 || !matches.Any(match => match.Message.Speaker == "You") || !matches.Any(match => match.Message.Speaker == "Them")) {
            return null;
        }

        var confidence = Math.Round(coverage >= 0.75 ? 0.86 : 0.78, 3);
        // Each message's confidence is its similarity floored at 0.7, so a 0.65 match reports 0.7
        // and an exact match reports 1.
        var evidence = new {
            version = "welravik-context/v1",
            source = "hybrid",
            capture_mode = "windows_graphics_capture",
            source_kind = "windows_ocr_geometry",
            evidence_status = "strong",
            evidence_confidence = confidence,
            message_count = matches.Count,
            messages = matches.Select(match => new {
                speaker = match.Message.Speaker,
                text = match.Text,
                confidence = Math.Round(Math.Max(0.7, match.Similarity), 3)
            }).ToArray(),
            diagnostic_reason_codes = Array.Empty<string>()
        };

        // The context text has one "Speaker: text" line per match, in visible-line order.
        return new CapturedContext(
            string.Join("\n", matches.Select(match => $"{match.Message.Speaker}: {match.Text}")),
            "hybrid",
            evidence
        );
    }

    /// <summary>
    /// Similarity in [0, 1]: 1 for identical normalized text, otherwise a weighted
    /// longest-common-subsequence ratio that favours the shorter string. For example, lengths 8 and
    /// 10 with a common subsequence of 6 give 0.7*6/8 + 0.3*6/10 = 0.525 + 0.18 = 0.705.
    /// </summary>
    private static double WeChatMessageTextSimilarity(string left, string right) {
        var normalizedLeft = NormalizeWeChatMessageMatchText(left);
        var normalizedRight = NormalizeWeChatMessageMatchText(right);
        if (normalizedLeft.Length == 0 || normalizedRight.Length == 0) {
            return 0;
        }
        if (normalizedLeft == normalizedRight) {
            return 1;
        }
        var common = LongestCommonSubsequenceLength(normalizedLeft, normalizedRight);
        var shorter = Math.Min(normalizedLeft.Length, normalizedRight.Length);
        var longer = Math.Max(normalizedLeft.Length, normalizedRight.Length);
        if (common <= 0) {
            return 0;
        }
        return (0.7 * common / shorter) + (0.3 * common / longer);
    }

    /// <summary>
    /// Match key: the speaker prefix is stripped, WeChat OCR normalization applied, and the text
    /// lowercased. Digit zero is mapped to letter o so the two read alike, and everything except
    /// letters, digits and CJK characters is dropped.
    /// </summary>
    private static string NormalizeWeChatMessageMatchText(string value) {
        return new string(NormalizeWeChatOcrText(StripSpeakerPrefix(value))
            .ToLowerInvariant()
            .Replace('0', 'o')
            .Where(character => char.IsLetterOrDigit(character) || IsCjkCharacter(character))
            .ToArray());
    }

    /// <summary>
    /// Longest-common-subsequence length by dynamic programming, keeping only two rows, so memory
    /// grows with the right string's length. For example, "abcd" and "acbd" give 3.
    /// </summary>
    private static int LongestCommonSubsequenceLength(string left, string right) {
        var previous = new int[right.Length + 1];
        for (var leftIndex = 1; leftIndex <= left.Length; leftIndex++) {
            var current = new int[right.Length + 1];
            for (var rightIndex = 1; rightIndex <= right.Length; rightIndex++) {
                current[rightIndex] = left[leftIndex - 1] == right[rightIndex - 1]
                    ? previous[rightIndex - 1] + 1
                    : Math.Max(previous[rightIndex], current[rightIndex - 1]);
            }
            previous = current;
        }
        return previous[right.Length];
    }

    /// <summary>
    /// New Outlook text counts as reliable only with both a From and a To header line and at least
    /// one body line of 12 or more characters that isn't a header or Outlook chrome.
    /// </summary>
    internal static bool IsReliableOutlookSemanticContext(string? contextText) {
        if (string.IsNullOrWhiteSpace(contextText)) {
            return false;
        }

        var lines = contextText
            .Replace("\r", "\n", StringComparison.Ordinal)
            .Split('\n')
            .Select(NormalizeContextLine)
            .Where(line => line.Length > 0)
            .ToList();
        var hasHeaderPair = lines.Any(line =>
            line.Equals("From", StringComparison.OrdinalIgnoreCase) ||
            line.StartsWith("From:", StringComparison.OrdinalIgnoreCase)
        ) && lines.Any(line =>
            line.Equals("To", StringComparison.OrdinalIgnoreCase) ||
            line.StartsWith("To:", StringComparison.OrdinalIgnoreCase)
        );
        var hasMessageBody = lines.Any(line =>
            line.Length >= 12 &&
            !line.StartsWith("From:", StringComparison.OrdinalIgnoreCase) &&
            !line.StartsWith("To:", StringComparison.OrdinalIgnoreCase) &&
            !IsOutlookMessageChromeLine(line)
        );

        return hasHeaderPair && hasMessageBody;
    }

    /// <summary>
    /// WeChat and WhatsApp windows with a generic title try the focused element, then Edit
    /// controls, then header OCR, and return null if all fail. A non-generic title falls through to
    /// the title rule. Outlook never uses its title, and any other app uses its trimmed title, or
    /// null when blank.
    /// </summary>
    private string? CaptureRecipientName(IntPtr hwnd, string bundleId, string title) {
        if (IsWeChatBundle(bundleId) && IsGenericWeChatTitle(title)) {
            var focused = CaptureWeChatRecipientFromFocus();
            if (!string.IsNullOrWhiteSpace(focused)) {
                return focused;
            }
            var tree = CaptureWeChatRecipientFromTree(hwnd);
            if (!string.IsNullOrWhiteSpace(tree)) {
                return tree;
            }
            var ocrHeader = CaptureWeChatRecipientFromOcrHeader(hwnd);
            if (!string.IsNullOrWhiteSpace(ocrHeader)) {
                return ocrHeader;
            }
            return null;
        }

        if (IsWhatsAppBundle(bundleId) && IsGenericWhatsAppTitle(title)) {
            var focused = CaptureWhatsAppRecipientFromFocus();
            if (!string.IsNullOrWhiteSpace(focused)) {
                return focused;
            }
            var tree = CaptureWhatsAppRecipientFromTree(hwnd);
            if (!string.IsNullOrWhiteSpace(tree)) {
                return tree;
            }
            var ocrHeader = CaptureWhatsAppRecipientFromOcrHeader(hwnd);
            if (!string.IsNullOrWhiteSpace(ocrHeader)) {
                return ocrHeader;
            }
            return null;
        }

        if (IsOutlookBundle(bundleId)) {
            return null;
        }

        return string.IsNullOrWhiteSpace(title) ? null : title.Trim();
    }

    private static string? CaptureWeChatRecipientFromFocus() {
        try {
            // The focused element's name is parsed; any automation exception gives null.
            return ExtractWeChatRecipientName(AutomationElement.FocusedElement?.Current.Name);
        } catch {
            return null;
        }
    }

    private static string? CaptureWeChatRecipientFromTree(IntPtr hwnd) {
        try {
            var root = AutomationElement.FromHandle(hwnd);
            // Only the first descendant Edit is examined.
            var edit = root?.FindFirst(
                TreeScope.Descendants,
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit)
            );
            return ExtractWeChatRecipientName(edit?.Current.Name);
        } catch {
            return null;
        }
    }

    private static string? CaptureWhatsAppRecipientFromFocus() {
        try {
            return ExtractWhatsAppRecipientName(AutomationElement.FocusedElement?.Current.Name ?? "");
        } catch {
            return null;
        }
    }

    private static string? CaptureWhatsAppRecipientFromTree(IntPtr hwnd) {
        try {
            var edits = AutomationElement.FromHandle(hwnd)?.FindAll(
                TreeScope.Descendants,
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit)
            );
            if (edits is null) {
                return null;
            }
            // WhatsApp's first Edit is the chat search box; the composer, whose name carries the
            // recipient, comes later.
            foreach (AutomationElement edit in edits) {
                // Null names become "" before parsing, and the first Edit that yields a recipient
                // wins.
                if (ExtractWhatsAppRecipientName(edit.Current.Name ?? "") is { } recipient) {
                    return recipient;
                }
            }
            return null;
        } catch {
            return null;
        }
    }

    // WeChat's contact header fills the 72 px above its message pane.
    private static string? CaptureWeChatRecipientFromOcrHeader(IntPtr hwnd) =>
        CaptureChatRecipientFromOcrHeader(hwnd, "weixin.exe", ComputeWeChatChatLeftInset, _ => 72);

    // WhatsApp's title bar and contact header fill the band its message pane starts below.
    private static string? CaptureWhatsAppRecipientFromOcrHeader(IntPtr hwnd) =>
        CaptureChatRecipientFromOcrHeader(hwnd, "whatsapp.exe", ComputeWhatsAppChatLeftInset, height => Math.Min(96, Math.Max(64, height / 9)));

    /// <summary>
    /// The contact name read by OCR from the header strip over the chat pane: the first line that
    /// survives the chat-UI filters (app names, window chrome, dates) and reads as a name. Null on
    /// any failure; the name is never logged.
    /// </summary>
    private static string? CaptureChatRecipientFromOcrHeader(
        IntPtr hwnd,
        string bundleId,
        Func<int, int> leftInset,
        Func<int, int> headerHeight
    ) {
        try {
            if (!NativeMethods.GetWindowRect(hwnd, out var windowRect)) {
                return null;
            }
            var width = windowRect.Right - windowRect.Left;
            var height = windowRect.Bottom - windowRect.Top;
            // Windows smaller than 360×260 are skipped. headerHeight receives the window height;
            // WhatsApp's clamp, for example, gives 80 for a 720 px window.
            if (width < 360 || height < 260) {
                return null;
            }
            var left = leftInset(width);
            // The right margin is width/40 clamped to 12–32 px; for example, a window 1000 px wide
            // gets 25. The strip starts at the top edge after the app's left inset.
            var right = Math.Min(32, Math.Max(12, width / 40));
            var text = CaptureOcrRegion(hwnd, left, 0, width - left - right, headerHeight(height));
            if (string.IsNullOrWhiteSpace(text)) {
                return null;
            }
            // The first line that passes both the chat-line filter, given no known recipient, and
            // the name test is returned; null when none does.
            return SplitContextCandidateLines(text)
                .Select(NormalizeContextLine)
                .FirstOrDefault(line => IsLikelyConversationContextLine(line, bundleId, "") && IsLikelyRecipientName(line));
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Takes the text before the first of these markers, checked in array order. A marker at
    /// position 0 leaves no name, so the next marker is tried. A candidate that fails the name test
    /// returns null without trying later markers.
    /// </summary>
    private static string? ExtractWeChatRecipientName(string? rawName) {
        if (string.IsNullOrWhiteSpace(rawName)) {
            return null;
        }
        var trimmed = rawName.Trim();
        foreach (var marker in new[] { "Enter text", "Ctrl+Win", "Type a message" }) {
            var index = trimmed.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index > 0) {
                var candidate = trimmed[..index].Trim();
                return IsLikelyRecipientName(candidate) ? candidate : null;
            }
        }
        return null;
    }
}
