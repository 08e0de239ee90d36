/*
 * Pastes generated text into another application's message composer and reports a structured
 * outcome for each request. PasteText takes the target stored under the request id, or captures a
 * fresh one, and checks that the window is still alive and that its conversation binding still
 * matches. It then either sets the text through a UI Automation ValuePattern or writes the
 * clipboard, focuses the window and sends Ctrl+V, with WM_PASTE as a fallback. Success is
 * confirmed afterwards by re-reading the automation value or by OCR of a computed composer region.
 * The pasteTargets and requestAnchors dictionaries are keyed by request id, and their entries are
 * removed once input has been delivered. Every exit from PasteText goes through EmitPasteResult.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using Clipboard = System.Windows.Clipboard;

namespace MelsaTra
{
    internal sealed partial class OverlayHelper
    {
        /// <summary>
        /// The steps run in a fixed order: validate the target and its binding, hide the overlay,
        /// try the UIA value path, then fall back to the clipboard and keystrokes. Each stage after
        /// a focus change re-checks the binding when requireBoundDestination is set, so a
        /// conversation switch at any point stops the paste.
        /// </summary>
        private PasteResult PasteText(string text, string? requestId, string? targetBundleId = null, bool requireBoundDestination = false)
        {
            if (string.IsNullOrEmpty(text))
            {
                // Only null or empty text is rejected here; whitespace-only text goes on to be
                // pasted.
                return EmitPasteResult(requestId, PasteResult.Fail("empty_text", "No text to paste.", 0, false, 0, false));
            }

            // A null requestId never has a stored target, so the paste either relies on
            // targetBundleId capture or goes to whatever holds focus.
            var target = requestId != null && pasteTargets.TryGetValue(requestId, out var stored) ? stored : null;
            // Without a bundle id, the stored target is used as is, including when it is null.
            if (!string.IsNullOrWhiteSpace(targetBundleId))
            {
                if (target == null || !BundleIdsEquivalent(target.BundleId, targetBundleId))
                {
                    // A stored target of another app family is never kept, even if the capture
                    // returns null.
                    target = CapturePasteTargetForBundle(targetBundleId, NativeMethods.GetCursorPoint());
                }
            }
            // A bound paste never falls back to the current focus when no destination is known.
            if (requireBoundDestination && target == null)
            {
                return EmitPasteResult(
                    requestId,
                    PasteResult.Fail(
                        "paste_destination_changed",
                        "The original composer is no longer available. Generate a new reply before pasting.",
                        0,
                        false,
                        0,
                        false
                    )
                );
            }
            // requireBinding: true also fails targets that carry no recipient binding, or that
            // carry neither a thread binding nor an anchor.
            if (target != null && requireBoundDestination && (!IsPasteTargetWindowAlive(target) || !IsPasteTargetThreadCurrent(target, requireBinding: true)))
            {
                return EmitPasteResult(
                    requestId,
                    PasteResult.Fail(
                        "paste_destination_changed",
                        "The original window is no longer available. Generate a new reply before pasting.",
                        0,
                        false,
                        0,
                        false
                    )
                );
            }

            EmitLog("info", $"paste_attempt request={requestId ?? ""} target_bundle={target?.BundleId ?? targetBundleId ?? ""} click_before_paste={target?.ClickBeforePaste.ToString() ?? "False"} chars={text.Length}");
            // The overlay's own panel and flow windows are hidden before focus moves, so they
            // cannot hold focus or cover the target while the paste is delivered.
            SuppressHotkeyRecognition(900);
            panel?.Hide();
            flow?.Hide();

            // The UIA path runs only for ClickBeforePaste targets outside the WhatsApp and Outlook
            // families. Those two families always go through the clipboard and are verified by OCR
            // instead.
            if (target != null && target.ClickBeforePaste && ShouldTryUiaValuePaste(target.BundleId))
            {
                var uiaFocusOk = FocusPasteTarget(target);
                // The check is repeated after focusing, because focusing may have brought up
                // another window or conversation.
                if (requireBoundDestination && (!uiaFocusOk || !IsPasteTargetThreadCurrent(target, requireBinding: true)))
                {
                    return EmitPasteResult(
                        requestId,
                        PasteResult.Fail(
                            "paste_destination_changed",
                            "The original window is no longer available. Generate a new reply before pasting.",
                            0,
                            false,
                            0,
                            false
                        )
                    );
                }
                // If a ValuePattern set succeeds, the clipboard is never touched and no keystrokes
                // are sent.
                if (TrySetValueOnBestTarget(target, text, out var mutatedElement, out var beforeValue, out var uiaError))
                {
                    // A successful set whose result cannot be read back still counts as delivered,
                    // so the request entries are removed, but it is reported as
                    // postcondition_unverified.
                    var postconditionVerified = mutatedElement != null && VerifyPasteMutation(target, mutatedElement, beforeValue, text);
                    if (requestId != null)
                    {
                        pasteTargets.Remove(requestId);
                        requestAnchors.Remove(requestId);
                    }
                    // SentInputs is 0 because this path sends no keyboard input.
                    return EmitPasteResult(
                        requestId,
                        postconditionVerified
                            ? PasteResult.Ok(0, uiaFocusOk, NativeMethods.GetWindowProcessId(NativeMethods.GetForegroundWindow()), false)
                            : PasteResult.Fail("postcondition_unverified", "The draft was staged but could not be verified in the target composer.", 0, uiaFocusOk, NativeMethods.GetWindowProcessId(NativeMethods.GetForegroundWindow()), false)
                    );
                }
                // A failed UIA attempt falls through to the clipboard path, which focuses the
                // target again.
                EmitLog("debug", "uia value paste skipped: " + uiaError);
            }

            // The snapshot stays null if reading fails, and the paste proceeds anyway.
            IDataObject? snapshot = null;
            try { snapshot = Clipboard.GetDataObject(); }
            catch (Exception error) { EmitLog("debug", "clipboard snapshot skipped: " + error.Message); }

            // A failed write returns before focus changes, and no restore is scheduled because the
            // clipboard was not replaced.
            if (!TrySetClipboardText(text, out var clipboardError))
            {
                return EmitPasteResult(requestId, PasteResult.Fail("clipboard_write_failed", clipboardError, 0, false, 0, false));
            }
            // The sequence number is read right after the write and is passed together with the
            // snapshot to every later ScheduleClipboardRestore call.
            var clipboardSequence = NativeMethods.GetClipboardSequence();

            // Without a target, focusOk stays true and the keystrokes go to whatever window
            // currently has focus.
            var focusOk = true;
            if (target != null)
            {
                focusOk = FocusPasteTarget(target);
                Thread.Sleep(140);
            }
            // From here on, every early return schedules a clipboard restore, because the
            // clipboard already holds the pasted text.
            if (target != null && requireBoundDestination && (!focusOk || !IsPasteTargetThreadCurrent(target, requireBinding: true)))
            {
                ScheduleClipboardRestore(snapshot, clipboardSequence, text);
                return EmitPasteResult(
                    requestId,
                    PasteResult.Fail(
                        "paste_destination_changed",
                        "The original window is no longer available. Generate a new reply before pasting.",
                        0,
                        false,
                        0,
                        false
                    )
                );
            }

            AutomationElement? postconditionElement = null;
            string? postconditionBefore = null;
            // The automation value is read before Ctrl+V, so verification can compare it with the
            // value afterwards; it only works if the first readable element is the one that
            // receives the paste.
            var hasVerifiablePostcondition = target != null && TryCapturePastePostconditionTarget(target, out postconditionElement, out postconditionBefore);
            string? visualBefore = target != null && ShouldTryVisualPastePostcondition(target.BundleId) ? CaptureVisualComposerText(target) : null;
            // In the WhatsApp and Outlook families, a paste without an OCR baseline could never be
            // verified, so it is not sent at all when focus failed or the baseline capture
            // returned null.
            if (target != null && ShouldTryVisualPastePostcondition(target.BundleId) && (!focusOk || visualBefore == null))
            {
                ScheduleClipboardRestore(snapshot, clipboardSequence, text);
                return EmitPasteResult(
                    requestId,
                    PasteResult.Fail(
                        "destination_composer_unavailable",
                        "The target composer could not be bound. No draft was staged.",
                        0,
                        focusOk,
                        NativeMethods.GetWindowProcessId(NativeMethods.GetForegroundWindow()),
                        false
                    )
                );
            }
            // This is the final binding check immediately before the keystrokes, since the OCR
            // capture above can take noticeable time.
            if (target != null && requireBoundDestination && !IsPasteTargetThreadCurrent(target, requireBinding: true))
            {
                ScheduleClipboardRestore(snapshot, clipboardSequence, text);
                return EmitPasteResult(
                    requestId,
                    PasteResult.Fail(
                        "paste_destination_changed",
                        "The original window is no longer available. Generate a new reply before pasting.",
                        0,
                        false,
                        0,
                        false
                    )
                );
            }

            // SendCtrlV reports how many inputs were posted, and only exactly 4 counts as a
            // complete Ctrl+V. The foreground PID is sampled right after sending, for the result.
            var sent = NativeMethods.SendCtrlV();
            var expected = 4;
            var usedWmPasteFallback = false;
            var foregroundPid = NativeMethods.GetWindowProcessId(NativeMethods.GetForegroundWindow());
            // WM_PASTE is tried only after incomplete SendInput, never for the WhatsApp family,
            // and only when a nonzero focused child handle was captured.
            if (sent != expected && target != null && !IsWhatsAppBundle(target.BundleId) && target.FocusedHwnd is { } focusedHwnd && focusedHwnd != IntPtr.Zero)
            {
                usedWmPasteFallback = NativeMethods.SendPasteMessage(focusedHwnd);
            }
            // Verification runs only if input was actually delivered; an unsent paste is never
            // checked.
            var postconditionOk = (sent == expected || usedWmPasteFallback) && target != null && hasVerifiablePostcondition && postconditionElement != null && VerifyPasteMutation(target, postconditionElement, postconditionBefore, text);
            // For the WhatsApp and Outlook families, OCR verification is the fallback when the
            // automation value could not confirm the paste.
            if (!postconditionOk && (sent == expected || usedWmPasteFallback) && target != null && ShouldTryVisualPastePostcondition(target.BundleId))
            {
                postconditionOk = VerifyVisualPasteMutation(target, visualBefore, text);
            }
            // Entries are dropped once input is delivered, even if unverified, so a retry with the
            // same id finds no stored target unless a bundle id triggers a new capture.
            if (requestId != null && (sent == expected || usedWmPasteFallback))
            {
                pasteTargets.Remove(requestId);
                requestAnchors.Remove(requestId);
            }
            ScheduleClipboardRestore(snapshot, clipboardSequence, text);
            // Success requires both focus and a verified postcondition, so a paste without a
            // target is never reported as Ok. For example, when 2 inputs are posted with no
            // fallback, the result is send_input_failed with "SendInput posted 2/4".
            var result = focusOk && postconditionOk
                ? PasteResult.Ok(sent, true, foregroundPid, usedWmPasteFallback)
                : PasteResult.Fail(
                    sent == expected || usedWmPasteFallback ? "postcondition_unverified" : "send_input_failed",
                    sent == expected || usedWmPasteFallback
                        ? "The draft was staged but could not be verified in the target composer."
                        : $"SendInput posted {sent}/{expected}; last_error={NativeMethods.LastError()}",
                    sent,
                    focusOk,
                    foregroundPid,
                    usedWmPasteFallback
                );
            return EmitPasteResult(requestId, result);
        }

        /// <summary>
        /// Comparing the process id guards against a window handle that was reused by another
        /// process after the original window closed.
        /// </summary>
        private static bool IsPasteTargetWindowAlive(PasteTarget target)
            => target.Hwnd != IntPtr.Zero
                && NativeMethods.IsWindow(target.Hwnd)
                && (int)NativeMethods.GetWindowProcessId(target.Hwnd) == target.Pid;

        /// <summary>
        /// The bundle family and the normalized name are joined with the unit separator. A blank or
        /// invisible-only name gives null, which IsConversationBindingMatch treats as a failed
        /// binding.
        /// </summary>
        internal static string? ComputeRecipientBinding(string? bundleId, string? recipientName)
        {
            var normalized = NormalizeConversationBindingValue(recipientName);
            if (normalized.Length == 0) return null;
            return NormalizeBundleFamily(bundleId) + "\x1F" + normalized;
        }

        /// <summary>
        /// Lines shorter than 4 characters after normalization are dropped. Because normalization
        /// lowercases, "Them:" lines count as "them:" lines.
        /// </summary>
        internal static string? ComputeConversationAnchor(string? context)
        {
            var lines = (context ?? "").Replace("\r", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(NormalizeConversationBindingValue)
                .Where(line => line.Length >= 4)
                .ToArray();
            if (lines.Length == 0) return null;
            // Lines from the other party are preferred. Otherwise every line not from "you:" is
            // used, and if that leaves nothing, all lines are used. For example, given "them: see
            // you at noon", "you: ok", "them: bring the file", the two "them:" lines become the
            // candidates.
            var theirLines = lines.Where(line => line.StartsWith("them:", StringComparison.Ordinal) || line.StartsWith("them：", StringComparison.Ordinal)).ToArray();
            var candidates = theirLines.Length > 0 ? theirLines : lines.Where(line => !line.StartsWith("you:", StringComparison.Ordinal) && !line.StartsWith("you：", StringComparison.Ordinal)).ToArray();
            if (candidates.Length == 0) candidates = lines;
            // At most the first two distinct candidates survive, each with whatever
            // StripSpeakerPrefix leaves. They are joined with the record separator that
            // IsConversationBindingMatch later splits on.
            var anchors = candidates.Select(StripSpeakerPrefix).Select(NormalizeConversationBindingValue).Where(line => line.Length >= 4).Distinct(StringComparer.Ordinal).Take(2).ToArray();
            return anchors.Length > 0 ? string.Join("\x1E", anchors) : null;
        }

        /// <summary>
        /// The recipient binding must be present and equal in all cases. A stored thread binding
        /// then decides on its own; without one, every anchor must appear in the normalized current
        /// context. With no recipient binding and no thread or anchor, the result is false.
        /// </summary>
        internal static bool IsConversationBindingMatch(
            string? expectedRecipientBinding,
            string? expectedThreadBinding,
            string? expectedConversationAnchor,
            string? currentRecipientBinding,
            string? currentThreadBinding,
            string? currentContext
        )
        {
            if (string.IsNullOrWhiteSpace(expectedRecipientBinding) || !string.Equals(expectedRecipientBinding, currentRecipientBinding, StringComparison.Ordinal))
            {
                return false;
            }
            if (!string.IsNullOrWhiteSpace(expectedThreadBinding))
            {
                return !string.IsNullOrWhiteSpace(currentThreadBinding) && string.Equals(expectedThreadBinding, currentThreadBinding, StringComparison.Ordinal);
            }
            if (string.IsNullOrWhiteSpace(expectedConversationAnchor))
            {
                return false;
            }
            var normalizedContext = NormalizeConversationBindingValue(currentContext);
            // Anchors were normalized when computed, and the context is normalized the same way
            // here. Because whitespace, including line breaks, collapses to single spaces, an
            // anchor is matched as a plain substring anywhere in the context.
            return expectedConversationAnchor.Split('\x1E', StringSplitOptions.RemoveEmptyEntries).All(anchor => normalizedContext.Contains(anchor, StringComparison.Ordinal));
        }

        /// <summary>
        /// A target without a recipient binding is judged only by requireBinding, without even
        /// checking that its window is alive. Only targets that carry a thread binding or an anchor
        /// trigger a fresh capture of the recipient, context and selected thread.
        /// </summary>
        private bool IsPasteTargetThreadCurrent(PasteTarget target, bool requireBinding = false)
        {
            if (string.IsNullOrWhiteSpace(target.RecipientBinding))
            {
                return !requireBinding;
            }
            if (!IsPasteTargetWindowAlive(target))
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(target.ThreadBinding) && string.IsNullOrWhiteSpace(target.ConversationAnchor))
            {
                return !requireBinding;
            }
            var (currentRecipient, currentContext) = CapturePasteTargetConversation(target);
            // The thread binding is captured even when the target stored none; in that case
            // IsConversationBindingMatch ignores it and relies on the anchors.
            string? currentThread = CapturePlatformConversationThreadBinding(target.Hwnd, target.BundleId, currentRecipient);
            return IsConversationBindingMatch(target.RecipientBinding, target.ThreadBinding, target.ConversationAnchor, ComputeRecipientBinding(target.BundleId, currentRecipient), currentThread, currentContext);
        }

        /// <summary>
        /// The recipient comes from the window title and capture logic. For the Outlook family it
        /// is replaced by the composer's recipient, read through UIA or, failing that, through OCR
        /// of the composer region, and resolved against the captured context.
        /// </summary>
        private (string Recipient, string? Context) CapturePasteTargetConversation(PasteTarget target)
        {
            var title = NativeMethods.GetWindowTitle(target.Hwnd);
            var recipient = CaptureRecipientName(target.Hwnd, target.BundleId, title);
            var current = CaptureContext(target.Hwnd, target.BundleId, recipient, target.ComposerRegion, false);
            if (!IsOutlookBundle(target.BundleId)) return (recipient, current.Text);
            var outlookRecipient = ResolveOutlookRecipientName(CaptureOutlookComposerRecipient(target.Hwnd) ?? CaptureOutlookComposerRecipientFromOcr(target.Hwnd, target.ComposerRegion), current.Text);
            return (outlookRecipient, current.Text);
        }

        private static string NormalizeConversationBindingValue(string? value)
            => Regex.Replace((value ?? "").Replace("\u200E", "").Replace("\u200F", "").Replace("\u200B", "").Replace("\uFEFF", "").Normalize(NormalizationForm.FormKC).Trim(), @"\s+", " ").ToLowerInvariant();

        /// <summary>
        /// Returns a key for the first selected UIA item in the window whose text mentions the
        /// recipient. The key joins a version tag, the bundle family, the item's runtime id, its
        /// automation id and its class name. It returns null for a blank recipient, a missing
        /// window, no matching item, or any UIA exception.
        /// </summary>
        private static string? CapturePlatformConversationThreadBinding(IntPtr hwnd, string? bundleId, string? recipientName)
        {
            var normalizedRecipient = NormalizeConversationBindingValue(recipientName);
            if (normalizedRecipient.Length == 0) return null;
            try
            {
                var window = AutomationElement.FromHandle(hwnd);
                if (window == null) return null;
                var selectedItems = window.FindAll(TreeScope.Subtree, new AndCondition(
                    new PropertyCondition(AutomationElement.IsSelectionItemPatternAvailableProperty, true),
                    new PropertyCondition(SelectionItemPattern.IsSelectedProperty, true)
                ));
                foreach (AutomationElement item in selectedItems)
                {
                    var lines = ReadElementTextLines(item).Select(NormalizeConversationBindingValue);
                    // Other selected items in the window that do not mention the recipient are
                    // skipped, so they never become the thread identity.
                    if (!lines.Any(line => line.Contains(normalizedRecipient, StringComparison.Ordinal))) continue;
                    var runtimeId = item.GetRuntimeId();
                    // Items without a runtime id are skipped, because the key relies on that id.
                    if (runtimeId == null || runtimeId.Length == 0) continue;
                    var current = item.Current;
                    return string.Join("\x1F", new[] {
                        "welravik-selected-thread/v1",
                        NormalizeBundleFamily(bundleId),
                        string.Join(',', runtimeId),
                        NormalizeConversationBindingValue(current.AutomationId),
                        NormalizeConversationBindingValue(current.ClassName),
                    });
                }
            }
            catch
            {
                // Exact selected-thread identity is optional. Without a current identity we fall back to
                // conservative visible participant/conversation matching and never synthesize a thread ID.
            }
            return null;
        }

        /// <summary>
        /// This and ShouldTryVisualPastePostcondition are exact complements, so each bundle gets
        /// either the value path or OCR verification, never both.
        /// </summary>
        private static bool ShouldTryUiaValuePaste(string? bundleId)
            => !IsWhatsAppBundle(bundleId) && !IsOutlookBundle(bundleId);

        private static bool ShouldTryVisualPastePostcondition(string? bundleId)
            => IsWhatsAppBundle(bundleId) || IsOutlookBundle(bundleId);

        /// <summary>
        /// The region is relative to the window's top-left corner. Windows smaller than 360×260 and
        /// all non-WhatsApp families get null. For example, at 1200×800: left 460, top 712, width
        /// max(180, 728) = 728, height max(64, 80) = 80.
        /// </summary>
        internal static ComposerCaptureRegion? ComputeComposerCaptureRegion(string? bundleId, int width, int height)
        {
            if (width < 360 || height < 260) return null;
            if (IsWhatsAppBundle(bundleId))
            {
                var left = ComputeWhatsAppChatLeftInset(width);
                var top = ComputeWhatsAppComposerTop(height);
                return new ComposerCaptureRegion(left, top, Math.Max(180, width - left - 12), Math.Max(64, height - top - 8));
            }
            return null;
        }

        /// <summary>
        /// The composer band is height/9, clamped to 68..96 px. At height 600 the band is 66,
        /// raised to 68, giving top 532; at 1080 it is 120, capped at 96, giving top 984.
        /// </summary>
        internal static int ComputeWhatsAppComposerTop(int height)
        {
            if (height <= 0) return 0;
            var composerHeight = Math.Min(96, Math.Max(68, height / 9));
            return Math.Max(0, height - composerHeight);
        }

        // The chat pane starts after the navigation rail and the chat list. Overshooting only
        // trims the avatar margin of incoming bubbles, while falling short would read chat-list
        // previews as messages, so the fractions err wide. Both floors keep a 180 px pane inside a
        // 360 px window, and the width fraction keeps it inside any wider one.
        internal static int ComputeWeChatChatLeftInset(int width)
        {
            // Non-positive widths give 0 rather than the 160 floor.
            if (width <= 0) return 0;
            // At width 800 this is 320, about WeChat's 60 px rail plus its 250 px list.
            return Math.Min(320, Math.Max(160, width * 2 / 5));
        }

        internal static int ComputeWhatsAppChatLeftInset(int width)
        {
            // Non-positive widths give 0. At width 360, 2/5 is 144, which is raised to the 150
            // floor.
            if (width <= 0) return 0;
            // At width 1200 this is 460, about WhatsApp's 64 px rail plus its resizable list.
            return Math.Min(460, Math.Max(150, width * 2 / 5));
        }

        /// <summary>
        /// At height 800 the composer takes min(170, 200) = 170, giving 800 - 72 - 170 = 558. At
        /// height 150 the result is negative and is clamped to 0.
        /// </summary>
        internal static int ComputeWeChatChatCaptureHeight(int height)
        {
            // Below the 72 px title and contact header and above the composer, which takes a
            // quarter of the height within 110..170 px, as CaptureWeChatOcrContext cuts it.
            return Math.Max(0, height - 72 - Math.Min(170, Math.Max(110, height / 4)));
        }

        /// <summary>
        /// The Outlook family uses the region stored on the target, validated against the current
        /// window size. Other families compute a region from the size alone.
        /// </summary>
        internal static ComposerCaptureRegion? ResolveComposerCaptureRegion(PasteTarget target, int width, int height)
        {
            if (IsOutlookBundle(target.BundleId))
            {
                return ValidateOutlookComposerCaptureRegion(width, height, target.ComposerRegion);
            }
            return ComputeComposerCaptureRegion(target.BundleId, width, height);
        }

        /// <summary>
        /// Each of the four values may drift by at most 4 px. Expected (100,500,600,120) against
        /// (103,498,604,121) is stable, while a left of 105 is not.
        /// </summary>
        internal static bool AreComposerRegionsStable(ComposerCaptureRegion expected, ComposerCaptureRegion? current)
        {
            if (current == null) return false;
            return Math.Abs(expected.Left - current.Left) <= 4
                && Math.Abs(expected.Top - current.Top) <= 4
                && Math.Abs(expected.Width - current.Width) <= 4
                && Math.Abs(expected.Height - current.Height) <= 4;
        }

        /// <summary>
        /// For the Outlook family, the live bounds of the bound composer element are returned only
        /// when they agree with the expected region. Any drift beyond the tolerance gives null, so
        /// OCR capture returns null and click resolution falls back to RestorePoint.
        /// </summary>
        private static ComposerCaptureRegion? ResolveLiveComposerCaptureRegion(PasteTarget target, int width, int height)
        {
            var expected = ResolveComposerCaptureRegion(target, width, height);
            if (expected == null || !IsOutlookBundle(target.BundleId)) return expected;
            var live = CaptureBoundOutlookComposerRegion(target.Hwnd, target.FocusedElement);
            return AreComposerRegionsStable(expected, live) ? live : null;
        }

        private static NativePoint ResolvePasteClickPoint(PasteTarget target)
        {
            if (!NativeMethods.GetWindowRect(target.Hwnd, out var rect)) return target.RestorePoint;
            var width = rect.Right - rect.Left;
            var height = rect.Bottom - rect.Top;
            var region = ResolveLiveComposerCaptureRegion(target, width, height);
            if (region == null) return target.RestorePoint;
            // The click point is converted to screen coordinates at 52% across and halfway down
            // the composer region.
            return new NativePoint(rect.Left + region.Left + region.Width * 0.52, rect.Top + region.Top + region.Height * 0.5);
        }

        /// <summary>
        /// Returns null when the window rect, the region or the OCR capture fails, or when anything
        /// throws. In the WhatsApp and Outlook families, a null baseline stops PasteText before any
        /// keystrokes are sent.
        /// </summary>
        private static string? CaptureVisualComposerText(PasteTarget target)
        {
            try
            {
                if (!NativeMethods.GetWindowRect(target.Hwnd, out var rect)) return null;
                var width = rect.Right - rect.Left;
                var height = rect.Bottom - rect.Top;
                var region = ResolveLiveComposerCaptureRegion(target, width, height);
                return region == null ? null : CaptureOcrRegion(target.Hwnd, region.Left, region.Top, region.Width, region.Height);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Up to 4 OCR reads are made, sleeping 90, 135, 180 and then 225 ms after each miss. If
        /// the target stops being the foreground window, or its process changes, the check gives up
        /// at once.
        /// </summary>
        private static bool VerifyVisualPasteMutation(PasteTarget target, string? beforeText, string expectedText)
        {
            for (var attempt = 0; attempt < 4; attempt += 1)
            {
                var foreground = NativeMethods.GetForegroundWindow();
                var foregroundPid = NativeMethods.GetWindowProcessId(foreground);
                if (!IsVisualPasteDestinationStable(target.Hwnd, foreground, target.Pid, foregroundPid))
                {
                    return false;
                }
                if (IsVisualPasteVerified(beforeText, CaptureVisualComposerText(target), expectedText)) return true;
                Thread.Sleep(90 + attempt * 45);
            }
            return false;
        }

        internal static bool IsVisualPasteDestinationStable(IntPtr targetHwnd, IntPtr foregroundHwnd, int targetPid, uint foregroundPid)
            => targetHwnd != IntPtr.Zero && foregroundHwnd == targetHwnd && (int)foregroundPid == targetPid;

        /// <summary>
        /// The first pass checks whether the expected text, reduced to letters and digits, is newly
        /// present. The second pass tolerates OCR errors by comparing tokens. For example, with 10
        /// expected tokens, at least 7 must appear after the paste, and at least 3 more than
        /// before. Text already present in full before the paste fails both passes, because there
        /// is no improvement.
        /// </summary>
        internal static bool IsVisualPasteVerified(string? beforeText, string? afterText, string expectedText)
        {
            var normalizedExpected = NormalizeVisualComparisonText(expectedText);
            // Fewer than 4 significant characters are too weak to tell a real paste from a chance
            // match, so verification fails.
            if (normalizedExpected.Length < 4) return false;

            var normalizedBefore = NormalizeVisualComparisonText(beforeText);
            var normalizedAfter = NormalizeVisualComparisonText(afterText);
            if (!normalizedBefore.Contains(normalizedExpected, StringComparison.Ordinal)
                && normalizedAfter.Contains(normalizedExpected, StringComparison.Ordinal))
            {
                return true;
            }

            var expectedTokens = TokenizeVisualComparisonText(expectedText);
            // With fewer than 3 tokens, the token pass is skipped. With exactly 3 tokens, all 3
            // must match and at least 2 must be new.
            if (expectedTokens.Count < 3) return false;
            var beforeTokens = TokenizeVisualComparisonText(beforeText);
            var afterTokens = TokenizeVisualComparisonText(afterText);
            var matchedBefore = expectedTokens.Count(beforeTokens.Contains);
            var matchedAfter = expectedTokens.Count(afterTokens.Contains);
            var compactMatchRequired = Math.Max(3, (int)Math.Ceiling(expectedTokens.Count * 0.65));
            var relativeImprovementRequired = Math.Max(2, (int)Math.Ceiling(expectedTokens.Count * 0.3));
            return matchedAfter >= compactMatchRequired && matchedAfter - matchedBefore >= relativeImprovementRequired;
        }

        /// <summary>
        /// Tokens are runs of letters and digits, lowercased after NFKC. Single-character tokens
        /// are dropped, and repeats count once because of the set.
        /// </summary>
        private static HashSet<string> TokenizeVisualComparisonText(string? text)
            => Regex.Matches((text ?? "").Normalize(NormalizationForm.FormKC).ToLowerInvariant(), @"[\p{L}\p{N}]+")
                .Select(match => match.Value)
                .Where(token => token.Length >= 2)
                .ToHashSet(StringComparer.Ordinal);

        /// <summary>
        /// Dropping spaces and punctuation makes the comparison immune to OCR line wrapping and
        /// spacing, so "Hello, World!" and "hello\nworld" both become "helloworld".
        /// </summary>
        private static string NormalizeVisualComparisonText(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            var builder = new StringBuilder();
            foreach (var character in (text ?? "").Normalize(NormalizationForm.FormKC).ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(character)) builder.Append(character);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Every result is emitted as a paste_result message, and failures are also logged at warn.
        /// The same result is returned, so callers can emit and return in a single expression.
        /// </summary>
        private PasteResult EmitPasteResult(string? requestId, PasteResult result)
        {
            Emit(new
            {
                type = "paste_result",
                requestId,
                success = result.Success,
                code = result.Code,
                message = result.Message,
                sentInputs = result.SentInputs,
                focusOk = result.FocusOk,
                foregroundPid = result.ForegroundPid,
                usedWmPasteFallback = result.UsedWmPasteFallback,
            });
            if (!result.Success) EmitLog("warn", "paste_failed code=" + result.Code + " message=" + result.Message);
            return result;
        }

        /// <summary>
        /// Candidates whose current value cannot be read are skipped, so a successful mutation
        /// always comes with a before value for verification. The first element that accepts the
        /// text wins. Collected errors are de-duplicated and joined with "; ".
        /// </summary>
        private bool TrySetValueOnBestTarget(PasteTarget target, string text, out AutomationElement? mutatedElement, out string? beforeValue, out string error)
        {
            mutatedElement = null;
            beforeValue = null;
            var errors = new List<string>();
            foreach (var element in EnumeratePasteElements(target))
            {
                var before = ReadAutomationValue(element);
                if (before == null)
                {
                    errors.Add("editable automation value is unreadable");
                    continue;
                }
                if (TrySetElementValue(element, text, out error))
                {
                    mutatedElement = element;
                    beforeValue = before;
                    return true;
                }
                errors.Add(error);
            }
            error = errors.Count == 0 ? "no editable automation element" : string.Join("; ", errors.Distinct());
            return false;
        }

        /// <summary>
        /// Uses the same candidate order as the value path, but picks the first element with a
        /// readable value, whether or not it is writable.
        /// </summary>
        private bool TryCapturePastePostconditionTarget(PasteTarget target, out AutomationElement? element, out string? beforeValue)
        {
            foreach (var candidate in EnumeratePasteElements(target))
            {
                var before = ReadAutomationValue(candidate);
                if (before == null) continue;
                element = candidate;
                beforeValue = before;
                return true;
            }
            element = null;
            beforeValue = null;
            return false;
        }

        /// <summary>
        /// Null means there is no ValuePattern or that reading threw; an empty string is a real,
        /// readable value.
        /// </summary>
        private static string? ReadAutomationValue(AutomationElement element)
        {
            try
            {
                return element.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern) && pattern is ValuePattern valuePattern
                    ? valuePattern.Current.Value
                    : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Up to 8 reads, 35 ms apart, roughly 280 ms in all. The check aborts with false as soon
        /// as the foreground window or the element's process no longer matches the target.
        /// </summary>
        private static bool VerifyPasteMutation(PasteTarget target, AutomationElement element, string? beforeValue, string text)
        {
            for (var attempt = 0; attempt < 8; attempt += 1)
            {
                try
                {
                    if (NativeMethods.GetForegroundWindow() != target.Hwnd || element.Current.ProcessId != target.Pid) return false;
                }
                catch
                {
                    return false;
                }
                if (FinalPastePostcondition.IsVerified(beforeValue, ReadAutomationValue(element), text)) return true;
                Thread.Sleep(35);
            }
            return false;
        }

        /// <summary>
        /// Candidates are yielded lazily, in order: the desktop's focused element if it belongs to
        /// the target process, the stored focused element, the focused element under the window
        /// root, and the preferred editable element. Callers that stop early skip the later
        /// lookups, including the tree walk.
        /// </summary>
        private IEnumerable<AutomationElement> EnumeratePasteElements(PasteTarget target)
        {
            var yielded = new HashSet<string>(StringComparer.Ordinal);
            var focusedExternal = TryGetExternalFocusedElement(target.Pid);
            if (focusedExternal != null && MarkElement(focusedExternal, yielded)) yield return focusedExternal;
            if (target.FocusedElement != null && MarkElement(target.FocusedElement, yielded)) yield return target.FocusedElement;
            var root = TryGetRootElement(target.Hwnd);
            var focusedInTarget = TryFindFocusedElement(root);
            if (focusedInTarget != null && MarkElement(focusedInTarget, yielded)) yield return focusedInTarget;
            var editable = TryFindEditableElement(root, target.BundleId);
            if (editable != null && MarkElement(editable, yielded)) yield return editable;
        }

        /// <summary>
        /// Elements are de-duplicated by a key built from process, native handle, automation id,
        /// name and control type, so two distinct elements with identical values collapse into one.
        /// An element whose properties throw gets a unique key and is still yielded.
        /// </summary>
        private static bool MarkElement(AutomationElement element, HashSet<string> yielded)
        {
            try
            {
                var current = element.Current;
                var key = $"{current.ProcessId}:{current.NativeWindowHandle}:{current.AutomationId}:{current.Name}:{current.ControlType.ProgrammaticName}";
                return yielded.Add(key);
            }
            catch
            {
                return yielded.Add(Guid.NewGuid().ToString("N"));
            }
        }

        private AutomationElement? TryGetExternalFocusedElement(int expectedPid)
        {
            try
            {
                var focused = AutomationElement.FocusedElement;
                if (focused == null) return null;
                var pid = focused.Current.ProcessId;
                // Focus in this process, such as the overlay itself, is never returned, even if
                // the ids happened to match.
                return pid == expectedPid && pid != Process.GetCurrentProcess().Id ? focused : null;
            }
            catch
            {
                return null;
            }
        }

        private static AutomationElement? TryGetRootElement(IntPtr hwnd)
        {
            // A zero or dead handle returns null without calling into UI Automation.
            try { return hwnd != IntPtr.Zero && NativeMethods.IsWindow(hwnd) ? AutomationElement.FromHandle(hwnd) : null; }
            catch { return null; }
        }

        private static AutomationElement? TryFindFocusedElement(AutomationElement? root)
        {
            try { return root?.FindFirst(TreeScope.Subtree, new PropertyCondition(AutomationElement.HasKeyboardFocusProperty, true)); }
            catch { return null; }
        }

        /// <summary>
        /// Preference order: the WeChat chat input, matched by automation id or class name; then,
        /// for WhatsApp, an element whose name contains "message"; then the first writable value
        /// element; then the first collected element, which may be a read-only Edit. Results are in
        /// depth-first order.
        /// </summary>
        private static AutomationElement? TryFindEditableElement(AutomationElement? root, string? bundleId)
        {
            if (root == null) return null;
            var results = new List<AutomationElement>();
            CollectEditableElements(root, results, 0, 0);
            if (results.Count == 0) return null;
            if (IsWeChatBundle(bundleId))
            {
                var targetedInput = results.FirstOrDefault(element =>
                    ElementMatches(element, "chat_input_field", "mmui::ChatInputField"));
                if (targetedInput != null) return targetedInput;
            }
            if (IsWhatsAppBundle(bundleId))
            {
                var targetedInput = results.FirstOrDefault(element => ElementNameContains(element, "message"));
                if (targetedInput != null) return targetedInput;
            }
            return results.FirstOrDefault(IsWritableValueElement) ?? results[0];
        }

        /// <summary>
        /// The walk goes depth-first through the control view, down to depth 9. seen is not a
        /// shared total: each child receives its parent's value plus its 1-based sibling position.
        /// For example, the root's third child gets 3 and that child's first child gets 4, so the
        /// 220 cap limits these sums along a path, not the number of nodes visited.
        /// </summary>
        private static void CollectEditableElements(AutomationElement element, List<AutomationElement> result, int depth, int seen)
        {
            if (seen > 220 || depth > 9) return;
            try
            {
                // An element whose properties throw is not collected, but its children are still
                // walked.
                if (element.Current.ControlType == ControlType.Edit || IsWritableValueElement(element))
                {
                    result.Add(element);
                }
            }
            catch
            {
                // ignore
            }
            AutomationElement? child;
            try { child = TreeWalker.ControlViewWalker.GetFirstChild(element); }
            catch { child = null; }
            var childSeen = seen + 1;
            while (child != null && childSeen <= 220)
            {
                CollectEditableElements(child, result, depth + 1, childSeen++);
                try { child = TreeWalker.ControlViewWalker.GetNextSibling(child); }
                catch { break; }
            }
        }

        /// <summary>
        /// Either a case-insensitive match on the automation id or on the class name is enough; any
        /// UIA exception counts as no match.
        /// </summary>
        private static bool ElementMatches(AutomationElement element, string automationId, string className)
        {
            try
            {
                return element.Current.AutomationId.Equals(automationId, StringComparison.OrdinalIgnoreCase)
                    || element.Current.ClassName.Equals(className, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static bool ElementNameContains(AutomationElement element, string needle)
        {
            try { return element.Current.Name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0; }
            catch { return false; }
        }

        /// <summary>
        /// Requires a ValuePattern that is not read-only. An element that throws while being
        /// queried counts as not writable.
        /// </summary>
        private static bool IsWritableValueElement(AutomationElement element)
        {
            try
            {
                return element.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern)
                    && pattern is ValuePattern valuePattern
                    && !valuePattern.Current.IsReadOnly;
            }
            catch
            {
                return false;
            }
        }

    }
}
