/*
 * Writes text or file lists to the clipboard with bounded retries, sets UI Automation values
 * directly, and brings a remembered paste target back to the foreground. After a paste it can
 * schedule a delayed restore of the earlier clipboard contents, which runs only when no other
 * write has changed the clipboard sequence number since. Status and log events are serialized to
 * JSON and passed to writeLine under stdoutLock. Debug capture is gated by environment variables.
 * It also holds a one-shot lazy cache for workspace observation elements and the records used for
 * observed lines and conversation snapshots.
 */
using System.Collections.Specialized;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;

namespace MelsaTra
{
    internal sealed partial class OverlayHelper
    {
        /// <summary>
        /// Returns true only after ValuePattern.SetValue succeeds. It returns false with a reason
        /// when the element is null, is read-only, lacks ValuePattern, or any automation call
        /// throws.
        /// </summary>
        private bool TrySetElementValue(AutomationElement? element, string text, out string error)
        {
            error = "";
            if (element == null)
            {
                error = "null automation element";
                return false;
            }
            try
            {
                // A focus failure is only logged, so setting the value is still attempted.
                try { element.SetFocus(); } catch (Exception ex) { EmitLog("debug", "uia element focus skipped: " + ex.Message); }
                if (element.TryGetCurrentPattern(ValuePattern.Pattern, out object pattern) &&
                    pattern is ValuePattern value)
                {
                    // Checking read-only first gives the caller a specific reason instead of
                    // whatever exception SetValue would raise.
                    if (value.Current.IsReadOnly)
                    {
                        error = "focused value is read-only";
                        return false;
                    }
                    value.SetValue(text);
                    return true;
                }
                error = "focused element has no ValuePattern";
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Makes six attempts in all, with sleeps of 35, 60, 85, 110, 135 and 160 ms. The sleep
        /// also follows the last failure, so a total failure waits 585 ms. The reported error is
        /// the last exception's message.
        /// </summary>
        private static bool TrySetClipboardText(string text, out string error)
        {
            Exception? last = null;
            for (var attempt = 0; attempt < 6; attempt++)
            {
                try
                {
                    System.Windows.Clipboard.SetText(text);
                    error = "";
                    return true;
                }
                catch (Exception ex)
                {
                    last = ex;
                    Thread.Sleep(35 + attempt * 25);
                }
            }
            error = last?.Message ?? "clipboard unavailable";
            return false;
        }

        /// <summary>
        /// Uses the same six-attempt schedule as TrySetClipboardText. An empty path list returns
        /// "no files" without touching the clipboard.
        /// </summary>
        private static bool TrySetClipboardFiles(IEnumerable<string> paths, out string error)
        {
            var collection = new StringCollection();
            // The paths are enumerated once into an array.
            collection.AddRange(paths.ToArray());
            if (collection.Count == 0)
            {
                error = "no files";
                return false;
            }
            Exception? last = null;
            for (var attempt = 0; attempt < 6; attempt++)
            {
                try
                {
                    System.Windows.Clipboard.SetFileDropList(collection);
                    error = "";
                    return true;
                }
                catch (Exception ex)
                {
                    last = ex;
                    Thread.Sleep(35 + attempt * 25);
                }
            }
            error = last?.Message ?? "clipboard unavailable";
            return false;
        }

        /// <summary>
        /// After 900 ms, the restore is marshalled onto the dispatcher. It acts only if the
        /// clipboard sequence still equals writeSequence and the clipboard still holds pastedText.
        /// It then puts the prior data object back, passing true so the data stays after the
        /// process exits, or clears the clipboard when nothing was saved.
        /// </summary>
        private void ScheduleClipboardRestore(System.Windows.IDataObject? prior, uint writeSequence, string pastedText)
        {
            _ = Task.Delay(900).ContinueWith(_ => dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // A changed sequence means something else wrote to the clipboard after our
                    // write, so that newer content is left alone.
                    if (NativeMethods.GetClipboardSequence() != writeSequence)
                    {
                        return;
                    }
                    // This second guard stops the restore if the text differs from what was
                    // pasted, even when the sequence matches.
                    if (!System.Windows.Clipboard.ContainsText() || System.Windows.Clipboard.GetText() != pastedText)
                    {
                        return;
                    }
                    if (prior != null)
                    {
                        System.Windows.Clipboard.SetDataObject(prior, true);
                    }
                    else
                    {
                        System.Windows.Clipboard.Clear();
                    }
                }
                catch
                {
                    // Clipboard restoration is best effort and must not discard the completed paste.
                }
            })));
        }

        /// <summary>
        /// Unlike the text overload, this one waits 1500 ms and relies only on the sequence number,
        /// because there is no text to compare.
        /// </summary>
        private void ScheduleClipboardRestore(System.Windows.IDataObject? prior, uint writeSequence)
        {
            _ = Task.Delay(1500).ContinueWith(_ => dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (NativeMethods.GetClipboardSequence() != writeSequence)
                    {
                        return;
                    }
                    if (prior != null)
                    {
                        System.Windows.Clipboard.SetDataObject(prior, true);
                    }
                    else
                    {
                        System.Windows.Clipboard.Clear();
                    }
                }
                catch
                {
                    // Clipboard restoration is best effort and must not fail the completed paste.
                }
            })));
        }

        /// <summary>
        /// Makes up to five attempts to bring the target forward. Each attempt forces the target
        /// window to the foreground and focuses the remembered child window. For WhatsApp bundles
        /// it also focuses the editable element found under the root. It then refocuses the saved
        /// automation element and waits 70, 105, 140, 175, then 210 ms before checking the
        /// foreground window.
        /// </summary>
        private bool FocusPasteTarget(PasteTarget target)
        {
            // A missing or destroyed handle fails at once, with no retries.
            if (target.Hwnd == IntPtr.Zero || !NativeMethods.IsWindow(target.Hwnd))
            {
                return false;
            }
            var expectedPid = (uint)target.Pid;
            for (var attempt = 0; attempt < 5; attempt++)
            {
                NativeMethods.ForceForegroundWindow(target.Hwnd);
                if (target.FocusedHwnd != IntPtr.Zero && NativeMethods.IsWindow(target.FocusedHwnd))
                {
                    NativeMethods.FocusWindow(target.Hwnd, target.FocusedHwnd);
                }
                if (IsWhatsAppBundle(target.BundleId))
                {
                    try { TryFindEditableElement(TryGetRootElement(target.Hwnd), target.BundleId)?.SetFocus(); } catch (Exception ex) { EmitLog("debug", "whatsapp composer focus skipped: " + ex.Message); }
                }
                // The click happens only on the first attempt, so retries never click the target
                // repeatedly.
                if (attempt == 0 && target.ClickBeforePaste)
                {
                    NativeMethods.ClickAt(ResolvePasteClickPoint(target));
                }
                try { target.FocusedElement?.SetFocus(); } catch (Exception ex) { EmitLog("debug", "uia refocus skipped: " + ex.Message); }
                Thread.Sleep(70 + attempt * 35);
                var foreground = NativeMethods.GetForegroundWindow();
                var foregroundPid = NativeMethods.GetWindowProcessId(foreground);
                // The process id is checked as well as the handle, so a matching handle owned by a
                // different process does not count as success.
                if (foreground == target.Hwnd && foregroundPid == expectedPid)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Makes no retry, so clipboard exceptions reach the caller.
        /// </summary>
        private static void CopyText(string text)
        {
            System.Windows.Clipboard.SetText(text);
        }

        /// <summary>
        /// The hotkey counts as ready when keyboardHook is nonzero. insertionReady is always
        /// reported as true.
        /// </summary>
        private void EmitPermissionStatus()
        {
            var hotkeyReady = keyboardHook != 0;
            Emit(new
            {
                type = "permission_status",
                hotkeyReady,
                insertionReady = true,
                captureReady = VoiceInputRuntimeCapability.IsReady(hotkeyReady),
                screenCaptureStatus = WindowsGraphicsCapture.ScreenCaptureReadiness(),
            });
        }

        private void EmitLog(string level, string msg)
        {
            Emit(new { type = "log", level, msg });
        }

        /// <summary>
        /// With WELRAVIK_DEBUG_CAPTURE enabled, only the length is logged: "hello" gives chars=5.
        /// The text itself is appended as a JSON line only when draft content is also enabled, a
        /// path is set and the text is not null.
        /// </summary>
        private void EmitCaptureDebug(string eventName, string? text)
        {
            if (!IsDebugCaptureEnabled())
            {
                return;
            }
            var chars = text?.Length ?? 0;
            EmitLog("info", $"{eventName}_debug chars={chars} content=redacted");
            if (!IsDebugDraftContentEnabled())
            {
                return;
            }
            // A blank path turns the file write off even when both flags are enabled.
            var path = Environment.GetEnvironmentVariable("WELRAVIK_DEBUG_DRAFT_CONTENT_PATH");
            if (string.IsNullOrWhiteSpace(path) || text == null)
            {
                return;
            }
            try
            {
                File.AppendAllText(path, JsonSerializer.Serialize(new
                {
                    eventName,
                    timestamp = DateTimeOffset.UtcNow,
                    content = text,
                }) + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
                // Diagnostic captures must never affect insertion.
            }
        }

        /// <summary>
        /// Accepts 1, true, yes or on in any case. Any other value, or an unset variable, disables
        /// capture.
        /// </summary>
        private static bool IsDebugCaptureEnabled()
        {
            var raw = Environment.GetEnvironmentVariable("WELRAVIK_DEBUG_CAPTURE");
            return raw != null && (
                raw.Equals("1", StringComparison.OrdinalIgnoreCase)
                || raw.Equals("true", StringComparison.OrdinalIgnoreCase)
                || raw.Equals("yes", StringComparison.OrdinalIgnoreCase)
                || raw.Equals("on", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Draft content also requires NODE_ENV to equal "development", ignoring case, before the
        /// flag itself is read.
        /// </summary>
        private static bool IsDebugDraftContentEnabled()
        {
            if (!string.Equals(
                Environment.GetEnvironmentVariable("NODE_ENV"),
                "development",
                StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            var raw = Environment.GetEnvironmentVariable("WELRAVIK_DEBUG_DRAFT_CONTENT");
            return raw != null && (
                raw.Equals("1", StringComparison.OrdinalIgnoreCase)
                || raw.Equals("true", StringComparison.OrdinalIgnoreCase)
                || raw.Equals("yes", StringComparison.OrdinalIgnoreCase)
                || raw.Equals("on", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Serialization happens outside the lock, and only the write is serialized, so concurrent
        /// emits cannot interleave their lines.
        /// </summary>
        private void Emit(object payload)
        {
            var json = JsonSerializer.Serialize(payload);
            lock (stdoutLock)
            {
                writeLine(json);
            }
        }

        private sealed record CapturedContextLine(string Text, Rect Bounds);

        /// <summary>
        /// Captures at most once per attempted/cached pair, because attempted is set before the
        /// capture runs; a null result is cached too. When collection is off it returns null
        /// without marking an attempt, so a later call with collection on still captures.
        /// </summary>
        private static WindowsObservationElementCapture? CaptureObservationElements(
            AutomationElement? root,
            bool collectWorkspaceObservation,
            ref bool attempted,
            ref WindowsObservationElementCapture? cached)
        {
            if (!collectWorkspaceObservation) return null;
            if (!attempted)
            {
                attempted = true;
                cached = CaptureWorkspaceObservationElements(root);
            }
            return cached;
        }

        /// <summary>
        /// Outlook and OCR lines share one shape but are separate types, so values of one cannot be
        /// passed where the other is expected.
        /// </summary>
        internal sealed record OutlookObservedLine(string Text, double Left, double Top, double Width, double Height);

        internal sealed record OcrObservedLine(string Text, double Left, double Top, double Width, double Height);

        internal sealed record ConversationBounds(double Left, double Top, double Width, double Height);

        /// <summary>
        /// Each message carries its speaker, text, on-screen bounds and its own confidence,
        /// separate from the snapshot-level confidence.
        /// </summary>
        internal sealed record ConversationMessage(
            string Speaker,
            string Text,
            ConversationBounds Bounds,
            double Confidence);

        internal sealed partial record ConversationSnapshot(
            string Source,
            string? RecipientName,
            IReadOnlyList<ConversationMessage> Messages,
            double Confidence,
            IReadOnlyList<string> RejectedLines,
            IReadOnlyList<string> QualityReasons);
    }
}
