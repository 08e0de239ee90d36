/*
 * Turns OCR text lines from a chat window into a conversation snapshot: each message gets a
 * speaker, merged bounds and a weighted confidence score, along with the rejected lines and OCR
 * quality flags. MergeChatOcrObservedLines combines a primary OCR pass with a Chinese supplemental
 * pass and returns the OcrObservedLine list that BuildChatConversationSnapshot consumes. A
 * snapshot is exposed as model context only when it reports itself usable, and
 * EmitConversationSnapshot logs it. CreateOcrEngine picks a recognizer language through a fixed
 * fallback order. HandleCommand routes host JSON commands by their "type" field and shares the
 * hotkeyCapture, lastKeyUpAt, panel, flow and dock state with the rest of the class.
 */
using System.Buffers;
using System.Text.Json;
using System.Windows;
using Windows.Media.Ocr;

namespace MelsaTra;

internal sealed partial class OverlayHelper
{
    /// <summary>
    /// Lines are filtered, given a speaker from their horizontal position, sanitized, and then
    /// folded into the previous message when they continue the same speaker's bubble. The
    /// confidence score blends speaker attribution, message count, recipient presence, per-message
    /// OCR confidence and the share of rejected lines.
    /// </summary>
    private static ConversationSnapshot BuildChatConversationSnapshot(
        IEnumerable<OcrObservedLine> observedLines,
        double regionWidth,
        string? recipientName,
        string bundleId,
        string source)
    {
        List<ConversationMessage> messages = [];
        List<string> rejected = [];
        int acceptedLines = 0;
        // Reading order is required because speaker inheritance and bubble merging compare each
        // line only with messages[^1], which must be the bubble directly above it.
        foreach (OcrObservedLine observed in observedLines
                     .OrderBy(static line => line.Top)
                     .ThenBy(static line => line.Left))
        {
            string raw = NormalizeContextLine(observed.Text);
            if (raw.Length == 0)
            {
                continue;
            }

            // Rejected lines are kept in the snapshot and also raise the rejection ratio that
            // lowers the final confidence.
            if (IsTransientChatUiLine(raw, bundleId) ||
                LooksLikeDateOrTime(raw) ||
                (IsWhatsAppBundle(bundleId) && LooksLikeWhatsAppOcrTimestampArtifact(raw, observed, regionWidth)))
            {
                rejected.Add(raw);
                continue;
            }

            // The speaker is read back from a "You:" or "Them:" prefix on this result, so it is
            // taken before sanitizing can change the text.
            string speakerAttributed = PrefixOcrChatSpeaker(
                raw,
                observed.Left,
                observed.Width,
                regionWidth);
            // The sanitized text supplies the message body, while the speaker decision below still
            // uses speakerAttributed.
            string sanitized = PrepareCapturedContextForModel(speakerAttributed, bundleId, recipientName);
            if (string.IsNullOrWhiteSpace(sanitized))
            {
                rejected.Add(raw);
                continue;
            }

            string speaker = speakerAttributed.StartsWith("You:", StringComparison.OrdinalIgnoreCase)
                ? "You"
                : speakerAttributed.StartsWith("Them:", StringComparison.OrdinalIgnoreCase)
                    ? "Them"
                    : "Unknown";
            // An unattributed line takes the previous speaker when it sits at most 12 units below
            // that bubble (up to 4 units of overlap allowed) and has the same side alignment.
            // Example: previous "You", region width 1000, line spanning 300 to 800 gives left 0.30
            // and right 0.80, so with a gap of 5 it becomes "You".
            if (speaker == "Unknown" && messages.Count > 0)
            {
                ConversationMessage previous = messages[^1];
                // The gap is measured from the bottom of the previous message's bounds, which may
                // already cover several merged lines.
                double verticalGap = observed.Top - (previous.Bounds.Top + previous.Bounds.Height);
                double left = observed.Left / regionWidth;
                double right = (observed.Left + observed.Width) / regionWidth;
                bool alignedWithPrevious = previous.Speaker switch
                {
                    "You" => left >= 0.25 && right >= 0.68,
                    "Them" => left <= 0.22 && right <= 0.75,
                    _ => false,
                };
                if (verticalGap >= -4 && verticalGap <= 12 && alignedWithPrevious)
                {
                    // Contiguous lines aligned like the previous bubble inherit its speaker.
                    speaker = previous.Speaker;
                }
            }

            // The prefix is removed from the body, and a line whose body is empty afterwards
            // counts as rejected, not accepted.
            string text = StripSpeakerPrefix(sanitized).Trim();
            if (text.Length == 0)
            {
                rejected.Add(raw);
                continue;
            }

            const double ocrTextConfidence = 0.9;
            // Unattributed messages get 0.45 instead of 0.9, which pulls down the average OCR
            // confidence used in the score.
            double messageConfidence = speaker == "Unknown" ? 0.45 : ocrTextConfidence;
            ConversationMessage next = new(
                Speaker: speaker,
                Text: text,
                Bounds: new ConversationBounds(observed.Left, observed.Top, observed.Width, observed.Height),
                Confidence: messageConfidence);
            // This counts OCR lines, not messages, so every line folded into a bubble still counts
            // as accepted in the rejection ratio.
            acceptedLines++;
            // Consecutive lines of the same speaker within the same gap window become one message
            // with the union of their bounds and the lower confidence. Example: previous
            // (10,100,200,20) and next (30,125,150,18) give a gap of 5 and merged bounds
            // (10,100,200,43).
            if (messages.Count > 0 && messages[^1].Speaker == next.Speaker)
            {
                ConversationMessage previous = messages[^1];
                double verticalGap = next.Bounds.Top - (previous.Bounds.Top + previous.Bounds.Height);
                if (verticalGap >= -4 && verticalGap <= 12)
                {
                    double left = Math.Min(previous.Bounds.Left, next.Bounds.Left);
                    double top = Math.Min(previous.Bounds.Top, next.Bounds.Top);
                    double right = Math.Max(previous.Bounds.Left + previous.Bounds.Width, next.Bounds.Left + next.Bounds.Width);
                    double bottom = Math.Max(previous.Bounds.Top + previous.Bounds.Height, next.Bounds.Top + next.Bounds.Height);
                    messages[^1] = previous with
                    {
                        Text = previous.Text + " " + next.Text,
                        Bounds = new ConversationBounds(left, top, right - left, bottom - top),
                        Confidence = Math.Min(previous.Confidence, next.Confidence)
                    };
                    continue;
                }
            }

            messages.Add(next);
        }

        // Share of messages with a known speaker, set to 0 for an empty list so there is no
        // division by zero.
        double attributionConfidence = messages.Count == 0
            ? 0
            : messages.Count(message => message.Speaker != "Unknown") / (double)messages.Count;
        // This depends only on message count: 0.5 for one message and 1 for two or more.
        double alternationConfidence = Math.Min(messages.Count / 2d, 1);
        double contactConfidence = string.IsNullOrWhiteSpace(recipientName) ? 0 : 1;
        double ocrConfidence = messages.Count == 0 ? 0 : messages.Average(static message => message.Confidence);
        int totalLines = acceptedLines + rejected.Count;
        double rejectionRatio = totalLines == 0 ? 0 : rejected.Count / (double)totalLines;
        // The positive weights add up to 1, and the rejection penalty can push the sum below 0
        // before clamping. Example: four attributed messages, recipient present, average 0.9, one
        // of five lines rejected gives 0.35+0.2+0.2+0.225-0.03 = 0.945.
        double confidence = Math.Round(Math.Clamp(
            attributionConfidence * 0.35 +
            alternationConfidence * 0.2 +
            contactConfidence * 0.2 +
            ocrConfidence * 0.25 -
            rejectionRatio * 0.15,
            0,
            1), 3);

        // Quality reasons come from the merged messages, not from the raw lines.
        IReadOnlyList<string> qualityReasons = DetectChatOcrQualityIssues(messages, source);
        return new ConversationSnapshot(
            source,
            recipientName?.Trim(),
            messages,
            confidence,
            rejected,
            qualityReasons);
    }

    /// <summary>
    /// Returns distinct reason codes sorted ordinally, so the result does not depend on message
    /// order. A code is present if any single message triggers it.
    /// </summary>
    private static IReadOnlyList<string> DetectChatOcrQualityIssues(
        IReadOnlyList<ConversationMessage> messages,
        string source)
    {
        if (!source.StartsWith("ocr_", StringComparison.OrdinalIgnoreCase))
        {
            // Only OCR sources are checked for OCR-specific artifacts.
            return [];
        }

        HashSet<string> reasons = new(StringComparer.Ordinal);
        foreach (ConversationMessage message in messages)
        {
            if (LooksLikeFragmentedCjkOcr(message.Text))
            {
                reasons.Add("fragmented_cjk_ocr");
            }

            if (LooksLikeFragmentedLatinOcr(message.Text))
            {
                reasons.Add("fragmented_latin_ocr");
            }

            // A one- to four-digit body is treated as an OCR artifact only for
            // WhatsApp, so short numeric messages elsewhere remain context.
            if (source.Equals("ocr_whatsapp", StringComparison.OrdinalIgnoreCase)
                && LooksLikeNumericOcrArtifact(message.Text))
            {
                reasons.Add("numeric_whatsapp_ocr");
            }
        }

        return reasons.OrderBy(static reason => reason, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Only WeChat lines are checked. The speaker prefix is removed and the text lowercased before
    /// the substring test.
    /// </summary>
    private static bool IsTransientChatUiLine(string value, string bundleId)
    {
        if (!IsWeChatBundle(bundleId))
        {
            return false;
        }

        string text = StripSpeakerPrefix(value).Trim().ToLowerInvariant();
        return text.Contains("voice message too short", StringComparison.Ordinal);
    }

    /// <summary>
    /// Flags CJK text split by spaces. Example: "你 好 吗" has 3 CJK characters and 2 spaces against a
    /// threshold of max(2, 1) = 2, so it is flagged. Four CJK characters with one space are not.
    /// </summary>
    private static bool LooksLikeFragmentedCjkOcr(string value)
    {
        int cjk = value.Count(IsCjkCharacter);
        if (cjk < 2)
        {
            return false;
        }

        int spaces = value.Count(char.IsWhiteSpace);
        return spaces >= Math.Max(2, cjk / 2);
    }

    /// <summary>
    /// Counts stray lowercase single-letter tokens other than "a" and "i". Uppercase letters are
    /// not counted. Example: "h e llo" has 3 tokens and 2 such letters, so it is flagged. "go a b"
    /// has only "b", so it is flagged only if the text also contains CJK.
    /// </summary>
    private static bool LooksLikeFragmentedLatinOcr(string value)
    {
        string[] tokens = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int singleLetters = tokens.Count(static token =>
            token.Length == 1
            && token[0] is >= 'a' and <= 'z'
            && token != "a"
            && token != "i");
        return tokens.Length >= 3 && singleLetters > 0 && (ContainsCjk(value) || singleLetters >= 2);
    }

    /// <summary>
    /// Matches bodies of one to four characters that are all Unicode decimal digits.
    /// </summary>
    private static bool LooksLikeNumericOcrArtifact(string value)
    {
        return value.Length is >= 1 and <= 4 && value.All(char.IsDigit);
    }

    /// <summary>
    /// Covers the CJK Unified Ideographs, Extension A and Compatibility Ideographs ranges, the same
    /// ones ContainsCjk checks.
    /// </summary>
    private static bool IsCjkCharacter(char character)
    {
        return character is >= '\u4e00' and <= '\u9fff'
            or >= '\u3400' and <= '\u4dbf'
            or >= '\uf900' and <= '\ufaff';
    }

    /// <summary>
    /// Forwards to the general chat check with no WhatsApp-specific handling.
    /// </summary>
    internal static string? GetUsableWhatsAppConversationContext(ConversationSnapshot? snapshot) =>
        GetUsableChatConversationContext(snapshot);

    /// <summary>
    /// Yields null for a missing snapshot or one that is not usable, so callers send no partial
    /// context.
    /// </summary>
    internal static string? GetUsableChatConversationContext(ConversationSnapshot? snapshot) =>
        snapshot is { IsUsable: true } ? snapshot.ToModelContext() : null;

    /// <summary>
    /// The log line records whether a recipient exists but not the name. The full snapshot goes to
    /// the capture debug channel as JSON.
    /// </summary>
    private void EmitConversationSnapshot(ConversationSnapshot snapshot)
    {
        int you = snapshot.Messages.Count(message => message.Speaker == "You");
        int them = snapshot.Messages.Count(message => message.Speaker == "Them");
        EmitLog("info",
            $"conversation_snapshot source={snapshot.Source} recipient={(string.IsNullOrWhiteSpace(snapshot.RecipientName) ? "missing" : "present")} messages={snapshot.Messages.Count} you={you} them={them} unattributed={snapshot.UnattributedMessageCount} rejected={snapshot.RejectedLines.Count} quality={string.Join(',', snapshot.QualityReasons)} confidence={snapshot.Confidence:F3} usable={snapshot.IsUsable}");
        EmitCaptureDebug("conversation_snapshot", JsonSerializer.Serialize(snapshot));
    }

    /// <summary>
    /// Primary lines are normalized and empty ones dropped. Supplemental lines are normalized and
    /// kept only if they contain CJK, then handled top to bottom.
    /// </summary>
    internal static IReadOnlyList<OcrObservedLine> MergeChatOcrObservedLines(
        IEnumerable<OcrObservedLine> primary,
        IEnumerable<OcrObservedLine> chineseSupplement)
    {
        List<OcrObservedLine> merged = primary
            .Select(line => line with { Text = NormalizeContextLine(line.Text) })
            .Where(static line => line.Text.Length > 0)
            .ToList();

        // Supplemental CJK lines are added only when they do not overlap
        // an existing line, or replace a single strongly matching non-CJK line.
        foreach (OcrObservedLine supplemental in chineseSupplement
                     .Select(line => line with { Text = NormalizeContextLine(line.Text) })
                     .Where(static line => ContainsCjk(line.Text))
                     .OrderBy(static line => line.Top)
                     .ThenBy(static line => line.Left))
        {
            // Overlaps are checked against the current merged list, which also holds supplemental
            // lines added earlier in this loop. A later supplemental line that overlaps one of
            // them is therefore dropped.
            List<(OcrObservedLine Existing, int Index, double IoU)> overlaps = merged
                .Select((existing, index) => (
                    Existing: existing,
                    Index: index,
                    IoU: OcrBubbleIntersectionOverUnion(existing, supplemental)))
                .Where(match => HasOverlappingOcrBubbleFootprint(match.Existing, supplemental))
                .OrderByDescending(static match => match.IoU)
                .ToList();

            // Replacement needs exactly one overlapping line with IoU of at least 0.30 and no CJK.
            // A single overlap that fails either test, or two or more overlaps, leaves the
            // supplemental line out.
            if (overlaps.Count == 1)
            {
                (OcrObservedLine Existing, int Index, double IoU) match = overlaps[0];
                if (match.IoU >= 0.30
                    && !ContainsCjk(match.Existing.Text))
                {
                    merged[match.Index] = supplemental;
                    continue;
                }
            }

            if (overlaps.Count == 0)
            {
                merged.Add(supplemental);
            }
        }

        // A re-sort is needed because added supplemental lines were appended at the end of the
        // list.
        return merged
            .OrderBy(static line => line.Top)
            .ThenBy(static line => line.Left)
            .ToArray();
    }

    /// <summary>
    /// Overlap is judged against the smaller box: the shared width must be at least 55% of the
    /// narrower width and the shared height at least 35% of the shorter height. Example:
    /// (0,0,100,20) and (50,5,40,20) share 40 of 40 in width and 15 of 20 in height, so they
    /// overlap.
    /// </summary>
    private static bool HasOverlappingOcrBubbleFootprint(
        OcrObservedLine left,
        OcrObservedLine right)
    {
        // Boxes with zero or negative size never overlap, which also keeps the ratios below from
        // dividing by zero.
        if (left.Width <= 0 || left.Height <= 0 || right.Width <= 0 || right.Height <= 0)
        {
            return false;
        }

        double intersectionWidth = Math.Max(
            0,
            Math.Min(left.Left + left.Width, right.Left + right.Width) -
            Math.Max(left.Left, right.Left));
        double intersectionHeight = Math.Max(
            0,
            Math.Min(left.Top + left.Height, right.Top + right.Height) -
            Math.Max(left.Top, right.Top));
        double smallerWidth = Math.Min(left.Width, right.Width);
        double smallerHeight = Math.Min(left.Height, right.Height);
        return intersectionWidth / smallerWidth >= 0.55 &&
            intersectionHeight / smallerHeight >= 0.35;
    }

    /// <summary>
    /// Standard area intersection-over-union, with 0 for degenerate or disjoint boxes. For the
    /// boxes above, 600 / (2000 + 800 - 600) is about 0.27, so they overlap in footprint but fall
    /// below the 0.30 replacement threshold.
    /// </summary>
    private static double OcrBubbleIntersectionOverUnion(
        OcrObservedLine left,
        OcrObservedLine right)
    {
        if (left.Width <= 0 || left.Height <= 0 || right.Width <= 0 || right.Height <= 0)
        {
            return 0;
        }

        double intersectionWidth = Math.Max(
            0,
            Math.Min(left.Left + left.Width, right.Left + right.Width) -
            Math.Max(left.Left, right.Left));
        double intersectionHeight = Math.Max(
            0,
            Math.Min(left.Top + left.Height, right.Top + right.Height) -
            Math.Max(left.Top, right.Top));
        double intersection = intersectionWidth * intersectionHeight;
        if (intersection <= 0)
        {
            return 0;
        }

        double union = (left.Width * left.Height) + (right.Width * right.Height) -
            intersection;
        return union <= 0 ? 0 : intersection / union;
    }

    /// <summary>
    /// Uses the same three ideograph ranges as IsCjkCharacter.
    /// </summary>
    private static bool ContainsCjk(string value)
    {
        return value.Any(static character => character is >= '\u4e00' and <= '\u9fff'
            or >= '\u3400' and <= '\u4dbf'
            or >= '\uf900' and <= '\ufaff');
    }

    /// <summary>
    /// Tries the user profile languages first, then the first available Chinese recognizer, then
    /// the first English one, then any installed recognizer. It returns null when no recognizer
    /// languages exist.
    /// </summary>
    internal static OcrEngine? CreateOcrEngine()
    {
        OcrEngine? engine = OcrEngine.TryCreateFromUserProfileLanguages();
        if (engine is not null)
        {
            return engine;
        }

        foreach (Windows.Globalization.Language language in OcrEngine.AvailableRecognizerLanguages)
        {
            if (language.LanguageTag.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            {
                return OcrEngine.TryCreateFromLanguage(language);
            }
        }

        foreach (Windows.Globalization.Language language in OcrEngine.AvailableRecognizerLanguages)
        {
            if (language.LanguageTag.StartsWith("en", StringComparison.OrdinalIgnoreCase))
            {
                return OcrEngine.TryCreateFromLanguage(language);
            }
        }

        return OcrEngine.AvailableRecognizerLanguages.Count > 0
            ? OcrEngine.TryCreateFromLanguage(OcrEngine.AvailableRecognizerLanguages[0])
            : null;
    }

    /// <summary>
    /// Commands with a missing or unrecognized type match no case and are ignored without logging.
    /// </summary>
    private void HandleCommand(JsonElement cmd)
    {
        string type = cmd.String("type") ?? "";
        switch (type)
        {
            case "config": ApplyConfig(cmd); break;
            case "capture_hotkey":
            {
                string? feature = cmd.String("feature");
                string? id = cmd.String("capture_id");
                // A capture starts only for the three known features and a capture id of 1 to 512
                // characters. Any other request clears the current capture. Recorded key-up times
                // are reset in both cases.
                hotkeyCapture = feature is "magic_cursor" or "magic_action" or "voice_input"
                    && id is { Length: > 0 and <= 512 }
                    ? (feature, id) : null;
                lastKeyUpAt.Clear();
                break;
            }
            case "cancel_hotkey_capture":
                // Cancellation applies only when feature and capture id both match the active
                // capture, so a late cancel for an earlier capture leaves a newer one running.
                if (cmd.String("feature") == hotkeyCapture?.Feature
                    && cmd.String("capture_id") == hotkeyCapture?.CaptureId)
                {
                    hotkeyCapture = null;
                    lastKeyUpAt.Clear();
                }
                break;
            // The placeholder flag only chooses the initial panel text.
            case "show_panel": ShowThinking(cmd.RequiredString("request_id"), cmd.Point("anchor"), cmd.Bool("placeholder") ? "Thinking..." : "Loading..."); break;
            case "draft_delta": panel?.AppendDelta(cmd.RequiredString("request_id"), cmd.Int("candidate_index"), cmd.String("delta_text") ?? ""); break;
            case "draft_done":
            {
                DraftReviewModel? review = null;
                // A review is validated only when the command includes one. If validation fails,
                // an error is shown and no candidates are displayed.
                if (cmd.TryGetProperty("review", out _)
                    && !DraftReviewModel.TryFromCommand(cmd, out review))
                {
                    ShowError(
                        cmd.RequiredString("request_id"),
                        "The reply choices could not be verified.");
                    break;
                }
                ShowCandidates(
                    cmd.RequiredString("request_id"), cmd.StringArray("candidates"), review);
                break;
            }
            case "draft_review_commit":
                // Committing a review needs the paste effect to be allowed and every commit field
                // to parse.
                if (AllowsAcceptanceEffect(NativeAcceptanceEffect.Paste)
                    && DraftReviewModel.TryCommit(
                        cmd, out string requestId, out string reviewId, out string candidateId,
                        out string candidateHash, out string policyGeneration))
                {
                    panel?.CommitReview(
                        requestId, reviewId, candidateId,
                        candidateHash, policyGeneration);
                }
                break;
            // A failed draft also drops the paste target stored for that request.
            case "draft_error": { string id = cmd.RequiredString("request_id"); ShowError(id, cmd.String("message") ?? "Unable to draft."); pasteTargets.Remove(id); break; }
            case "hide_panel": HidePanel(cmd.String("request_id")); break;
            case "show_screen_task_dock":
                // Showing the dock hides the draft panel and flow first. The dock window is
                // created once and reused.
                if (ScreenTaskDockProtocol.TryParseShow(cmd, out ScreenTaskDockCommand? showCommand))
                {
                    panel?.DismissFromHost();
                    flow?.Hide();
                    screenTaskDock ??= new ScreenTaskDockWindow(Emit);
                    screenTaskDock.ShowCommand(showCommand!);
                }
                else EmitLog("warn", "screen_task_dock_rejected invalid_protocol");
                break;
            case "hide_screen_task_dock":
                if (ScreenTaskDockProtocol.TryParseHide(cmd, out string? dockId))
                {
                    screenTaskDock?.HideRequest(dockId!);
                }
                else EmitLog("warn", "screen_task_dock_hide_rejected invalid_protocol");
                break;
            case "recapture_screen_task":
                if (ScreenTaskDockProtocol.TryParseRecapture(cmd, out ScreenTaskRecaptureCommand? recaptureCommand))
                {
                    RecaptureScreenTask(recaptureCommand!);
                }
                else EmitLog("warn", "screen_task_recapture_rejected invalid_protocol");
                break;
            case "capture_screen_task_local_ocr":
                // The "windows" argument is passed to the protocol parser along with the command.
                if (ActiveWindowLocalOcrProtocol.TryParse(
                        cmd, "windows",
                        out ActiveWindowLocalOcrCommand? localOcrCommand))
                    CaptureScreenTaskLocalOcr(localOcrCommand!);
                else EmitLog("warn", "screen_task_local_ocr_rejected invalid_protocol");
                break;
            case "show_flow": ShowFlow(cmd); break;
            case "show_final_paste_preview":
                // Previewing needs the select effect, while the actual paste below needs the paste
                // effect.
                if (AllowsAcceptanceEffect(NativeAcceptanceEffect.Select))
                {
                    ShowFinalPastePreview(cmd);
                }
                break;
            case "perform_final_paste":
                if (AllowsAcceptanceEffect(NativeAcceptanceEffect.Paste))
                {
                    PerformFinalPaste(cmd);
                }
                break;
            case "dictation_state": ApplyDictationState(cmd); break;
            case "perform_dictation_insert":
                if (AllowsAcceptanceEffect(NativeAcceptanceEffect.DictationInsert))
                {
                    PerformDictationInsert(cmd);
                }
                break;
            case "flow_progress": ShowProgress(cmd.RequiredString("request_id"), cmd.ProgressItems("items")); break;
            case "flow_error": ShowError(cmd.RequiredString("request_id"), cmd.String("message") ?? "Unable to run action."); break;
            case "hide_flow": HideFlow(); break;
            // The synthesize commands need only the feature to be enabled, while the host_trigger
            // commands also need the matching host-managed shortcut setting.
            case "synthesize_cursor_trigger": if (config.Enabled) TriggerCursor(); break;
            case "host_trigger_cursor": if (config.Enabled && config.HostManagedCursorShortcut) TriggerCursor(); break;
            case "synthesize_cursor_selection": if (AllowsAcceptanceEffect(NativeAcceptanceEffect.Select)) panel?.SelectFirstCandidate(); break;
            case "synthesize_action_trigger": if (config.ActionEnabled) TriggerAction(); break;
            case "synthesize_screen_task_primary": screenTaskDock?.ActivatePrimary(); break;
            case "host_trigger_action": if (config.ActionEnabled && config.HostManagedActionShortcut) TriggerAction(); break;
            case "host_trigger_voice_input": if (config.VoiceInputEnabled && config.HostManagedVoiceInputShortcut) ToggleVoiceInput(); break;
            case "synthesize_flow_primary":
                if (AllowsAcceptanceEffect(NativeAcceptanceEffect.Execute))
                {
                    flow?.ActivatePrimary();
                }
                break;
            case "synthesize_final_paste_approval":
                // This command is logged and ignored here.
                EmitLog("warn", "synthesize_final_paste_approval ignored: macOS operational probe only");
                break;
            case "synthesize_progress_open":
                if (AllowsAcceptanceEffect(NativeAcceptanceEffect.Select))
                {
                    progress?.OpenCurrent();
                }
                break;
            // The dictation window is hidden before the application shuts down.
            case "shutdown": dictation?.Hide(); Application.Current.Shutdown(); break;
        }
    }
}
