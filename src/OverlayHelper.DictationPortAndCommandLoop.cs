/*
 * Extends the overlay helper with four parts: grading an OCR-derived conversation snapshot for
 * model context and evidence output, a UI Automation port that writes dictated text into a
 * captured field, OCR line box extraction, and a standard-input command loop. The insertion port
 * checks the captured field twice before calling SetValue and reads it back afterwards. It reports
 * the outcome as inserted, uncertain, no destination or failed. The command loop parses one JSON
 * object per line and queues it on the UI dispatcher. When input closes, it queues application
 * shutdown.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace MelsaTra;

internal sealed partial class OverlayHelper
{
    internal sealed partial record ConversationSnapshot
    {
        /// <summary>
        /// Only speakers labelled exactly "You" or "Them" count as reliable, so any other label is
        /// left out of model context and evidence.
        /// </summary>
        internal IReadOnlyList<ConversationMessage> ReliableMessages =>
            Messages.Where(message => message.Speaker is "You" or "Them").ToArray();

        /// <summary>
        /// For example, 10 messages of which 7 are reliable gives 3 unattributed.
        /// </summary>
        internal int UnattributedMessageCount => Messages.Count - ReliableMessages.Count;

        /// <summary>
        /// Needs confidence of at least 0.65, at least one reliable message and an empty
        /// QualityReasons list.
        /// </summary>
        internal bool IsUsable =>
            Confidence >= 0.65 && ReliableMessages.Count > 0 && QualityReasons.Count == 0;

        internal string ToModelContext()
        {
            // Gives one "Speaker: Text" line per reliable message, or an empty string when there
            // are none.
            return string.Join("\n", ReliableMessages.Select(message => message.Speaker + ": " + message.Text));
        }

        internal object ToContextEvidenceWireObject()
        {
            var messages = ReliableMessages;
            // Copies the quality reasons into a new list, so the reasons added below do not change
            // the snapshot's own list.
            var reasons = new List<string>();
            reasons.AddRange(QualityReasons);
            if (string.IsNullOrWhiteSpace(RecipientName))
                reasons.Add("active_conversation_missing");
            if (messages.Count == 0)
                reasons.Add("conversation_messages_missing");

            // Once usable, QualityReasons is empty and messages exist, so only a blank recipient
            // can still add a reason. For example, confidence 0.9 with a blank RecipientName gives
            // "medium", not "strong".
            var strength = !IsUsable
                ? "weak"
                : Confidence >= 0.8 && reasons.Count == 0 ? "strong" : "medium";

            return new
            {
                schema = "welravik-context/v1",
                source = "ocr",
                capture = "windows_graphics_capture",
                extractor = "windows_ocr_geometry",
                strength,
                confidence = Confidence,
                messageCount = messages.Count,
                messages = messages
                    .Select(message => new
                    {
                        speaker = message.Speaker,
                        text = message.Text,
                        confidence = message.Confidence
                    })
                    .ToArray(),
                reasons
            };
        }
    }

    /// <summary>
    /// OriginalValue is the whole field value at capture and is used to detect later edits; Before
    /// and After are passed with the dictated text to build the expected result.
    /// </summary>
    private sealed record DictationStopTarget(
        AutomationElement Element,
        ValuePattern ValuePattern,
        string OriginalValue,
        string Before,
        string After);

    private sealed class WindowsDictationInsertionPort : IDictationInsertionPort<DictationStopTarget>
    {
        public DictationStopTarget? CaptureTarget()
        {
            // A null return means no usable target could be captured.
            if (!TryCaptureDictationStopTarget(out DictationStopTarget target))
                return null;
            return target;
        }

        public string OriginalValue(DictationStopTarget target)
        {
            return target.OriginalValue;
        }

        public string CurrentValue(DictationStopTarget target)
        {
            return ReadDictationText(target.Element);
        }

        public bool IsCurrentAndEligible(DictationStopTarget target)
        {
            return IsCurrentDictationTarget(target.Element) && IsEligibleDictationTarget(target.Element);
        }

        public bool StopSelectionUnchanged(DictationStopTarget target)
        {
            return HasCurrentDictationSelection(target);
        }

        public DictationTerminalResult DispatchDirect(
            string text,
            DictationStopTarget target,
            Func<bool> canStartMutation,
            Func<bool> canObserveResult)
        {
            // First gate: give up before building anything if the caller forbids writing, the
            // element is no longer current and eligible, the selection moved, or the text changed
            // since capture.
            if (!canStartMutation()
                || !IsCurrentAndEligible(target)
                || !HasCurrentDictationSelection(target)
                || CurrentValue(target) != target.OriginalValue)
            {
                return DictationTerminalResult.NoDestination();
            }

            var mutationStarted = false;
            try
            {
                var expected = DictationInsertText.ExpectedValue(target.Before, target.After, text);

                // Checks everything again after building the expected value, because the field may
                // have changed in the meantime.
                if (!canStartMutation()
                    || !IsCurrentAndEligible(target)
                    || !HasCurrentDictationSelection(target)
                    || CurrentValue(target) != target.OriginalValue)
                {
                    return DictationTerminalResult.NoDestination();
                }

                // Last permission check right before the write, keeping the gap to SetValue as
                // small as possible.
                if (!canStartMutation())
                    return DictationTerminalResult.NoDestination();

                // Set before SetValue so that an exception thrown by the write itself is reported
                // as uncertain and not as a clean failure.
                mutationStarted = true;
                target.ValuePattern.SetValue(expected);

                // Without permission to observe, the write cannot be confirmed.
                if (!canObserveResult())
                    return DictationTerminalResult.Uncertain("direct_write_postcondition_unverified");

                return CurrentValue(target) == expected
                    ? DictationTerminalResult.Inserted()
                    : DictationTerminalResult.Uncertain("postcondition_mismatch");
            }
            catch (ElementNotAvailableException)
            {
                // If the element vanished before the write, there was no destination; if it
                // vanished afterwards, the result is unknown.
                return mutationStarted
                    ? DictationTerminalResult.Uncertain("direct_write_postcondition_unverified")
                    : DictationTerminalResult.NoDestination();
            }
            catch
            {
                return mutationStarted
                    ? DictationTerminalResult.Uncertain("direct_write_postcondition_unverified")
                    : DictationTerminalResult.Failed("direct_insert_failed");
            }
        }
    }

    private static async Task<List<OcrObservedLine>> RecognizeOcrLinesAsync(
        OcrEngine engine,
        SoftwareBitmap softwareBitmap,
        double regionWidth)
    {
        var result = await engine.RecognizeAsync(softwareBitmap);
        var lines = new List<OcrObservedLine>();

        foreach (var line in result.Lines)
        {
            var text = NormalizeContextLine(line.Text ?? "");
            if (text.Length == 0)
                continue;

            var words = line.Words;
            if (words.Count == 0)
            {
                // With no word geometry, the line takes the full region width at position zero
                // with zero height.
                lines.Add(new OcrObservedLine(text, 0d, 0d, regionWidth, 0d));
                continue;
            }

            // The line box is the union of its word boxes, and width and height come from the
            // extremes.
            var left = words.Min(word => word.BoundingRect.X);
            var right = words.Max(word => word.BoundingRect.X + word.BoundingRect.Width);
            var top = words.Min(word => word.BoundingRect.Y);
            var bottom = words.Max(word => word.BoundingRect.Y + word.BoundingRect.Height);
            lines.Add(new OcrObservedLine(text, left, top, right - left, bottom - top));
        }

        return lines;
    }

    private async Task ReadCommandsAsync()
    {
        string? line;
        // A null from ReadLineAsync means standard input has closed, which ends the loop.
        while ((line = await Console.In.ReadLineAsync()) != null)
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;

            try
            {
                using var document = JsonDocument.Parse(line);
                // Clones the root because the document is disposed at the end of this block,
                // before the dispatcher runs the handler.
                var root = document.RootElement.Clone();
                // BeginInvoke queues the command without waiting, so reading goes on while the UI
                // thread handles it.
                dispatcher.BeginInvoke(new Action(() => HandleCommand(root)));
            }
            catch (Exception ex)
            {
                // A malformed line is logged and skipped, and the loop keeps reading.
                EmitLog("warn", "command parse failed: " + ex.Message);
            }
        }

        // Shutdown is queued behind any commands already queued.
        dispatcher.BeginInvoke(new Action(Application.Current.Shutdown));
    }
}
