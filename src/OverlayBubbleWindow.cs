/*
 * Shows a floating overlay bubble that takes one request at a time through its states: a thinking
 * pill, then either a row of draft chips or a review panel with labelled choices, edit and
 * approve, and finally an error bubble or a hidden window. Entry points that take a request id
 * drop calls whose id differs from requestId, so late messages from an earlier request cannot
 * repaint the window; ShowThinking and ShowError instead adopt the id they are given. A chip click
 * pastes right away through the paste callback. The review path only emits a draft_review_action
 * and waits for the host to call CommitReview, which pastes at the current focus and reports the
 * result. The review panel is rebuilt from scratch by RenderReview after each change to
 * reviewState, reviewBusy or reviewEditor, and selecting, approving and pasting each ask
 * allowsEffect first.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Cursors = System.Windows.Input.Cursors;
namespace MelsaTra
{
    using Windows = System.Windows;

    /// <summary>
    /// A no-activate window whose Content is replaced wholesale for each state; the fields below
    /// hold the state of the single current request.
    /// </summary>
    internal sealed class OverlayBubbleWindow : NoActivateWindow
    {
        /// <summary>
        /// Sink for outgoing events; each call passes an anonymous object whose type field names
        /// the event: pill_selected, panel_dismissed, draft_review_action or
        /// draft_review_paste_result.
        /// </summary>
        private readonly Action<object> emit;
        /// <summary>
        /// Chip-path paster: takes the request id and the chosen text and returns a PasteResult
        /// whose Success and Code decide between hiding and the error bubble.
        /// </summary>
        private readonly Func<string, string, PasteResult> paste;
        /// <summary>
        /// Review-path paster, called only from CommitReview with the request id and the final text
        /// the host confirmed.
        /// </summary>
        private readonly Func<string, string, PasteResult> pasteApprovedReviewAtCurrentFocus;
        /// <summary>
        /// Receives the current request id when keyboard focus mode ends with restore requested.
        /// </summary>
        private readonly Action<string> restoreHost;
        /// <summary>
        /// Consulted before selecting, approving or pasting; a false answer makes that action
        /// return without any change.
        /// </summary>
        private readonly Func<NativeAcceptanceEffect, bool> allowsEffect;
        /// <summary>
        /// Invoked when the user closes the bubble through the chip bar's close button, the review
        /// × or Escape, but not when the host dismisses it.
        /// </summary>
        private readonly Action dismissed;
        /// <summary>
        /// Id of the request the window currently serves; empty until the first ShowThinking or
        /// ShowError. A blank id suppresses host restore, approval and regeneration.
        /// </summary>
        private string requestId = "";
        /// <summary>
        /// Non-blank draft texts in display order; chip indices map directly into this list.
        /// </summary>
        private readonly List<string> candidates = new List<string>();
        /// <summary>
        /// Streamed text per candidate index, built up by AppendDelta and cleared with each new
        /// request.
        /// </summary>
        private readonly Dictionary<int, string> deltas = new Dictionary<int, string>();
        /// <summary>
        /// Reset per request in ShowThinking and claimed before each chip paste.
        /// </summary>
        private readonly CursorPasteAttemptGate pasteAttemptGate = new CursorPasteAttemptGate();
        /// <summary>
        /// Selection, edit mode and edited text for the review panel; reset whenever a new review
        /// arrives or the review is cleared.
        /// </summary>
        private readonly DraftReviewInteractionState reviewState = new DraftReviewInteractionState();
        /// <summary>
        /// Anchor from the last ShowThinking, reused to place the window when a review is shown or
        /// shown again after a failed paste.
        /// </summary>
        private NativePoint currentAnchor = new NativePoint(0, 0);
        /// <summary>
        /// Current review model, null in chip mode; the review handlers return early while it is
        /// null.
        /// </summary>
        private DraftReviewModel review;
        /// <summary>
        /// True while an approve or regenerate is outstanding. It blocks selection, editing and
        /// further actions and switches the Approve label to Saving…, until a new review, a failed
        /// commit or ClearReview resets it.
        /// </summary>
        private bool reviewBusy;
        /// <summary>
        /// Live TextBox for the card being edited, recreated by each render in edit mode; its text
        /// is read before selecting, approving or entering edit mode.
        /// </summary>
        private TextBox reviewEditor;
        /// <summary>
        /// True from ShowThinking until drafts, a review or an error replace the pill; it lets a
        /// repeated ShowThinking for the same request be ignored.
        /// </summary>
        private bool isThinking;

        public OverlayBubbleWindow(
            Action<object> emit,
            Func<string, string, PasteResult> paste,
            Func<string, string, PasteResult> pasteApprovedReviewAtCurrentFocus,
            Action<string> restoreHost,
            Func<NativeAcceptanceEffect, bool> allowsEffect,
            Action dismissed)
        {
            this.emit = emit;
            this.paste = paste;
            this.pasteApprovedReviewAtCurrentFocus = pasteApprovedReviewAtCurrentFocus;
            this.restoreHost = restoreHost;
            this.allowsEffect = allowsEffect;
            this.dismissed = dismissed;
            EnableComputerUseDebugSurface("Welravik Draft Review Fixture");
        }

        protected override bool UsesAcrylicBackdrop
        {
            get { return false; }
        }

        /// <summary>
        /// Leaves keyboard focus mode and, when restore is asked for and a request is active, hands
        /// the request id to restoreHost. CommitReview passes false, so restoreHost is not called
        /// right before pasting at the current focus.
        /// </summary>
        private void ExitReviewKeyboardFocus(bool restore)
        {
            EndKeyboardFocusMode();
            if (restore && !string.IsNullOrWhiteSpace(requestId))
            {
                restoreHost(requestId);
            }
        }

        /// <summary>
        /// Starts a new request: resets the paste gate, drafts, streamed text and review, then
        /// shows the pill near the anchor, scaling in from 0.85.
        /// </summary>
        public void ShowThinking(string requestId, NativePoint anchor, string label)
        {
            // A repeated call for the request already thinking on screen does nothing, so the pill
            // is neither rebuilt nor re-animated; a different id, a hidden window or any other
            // state starts over.
            if (IsVisible && isThinking && this.requestId == requestId) return;
            this.requestId = requestId;
            currentAnchor = anchor;
            pasteAttemptGate.Reset(requestId);
            candidates.Clear();
            deltas.Clear();
            // Clearing the review also ends any keyboard focus mode left from a previous request.
            ClearReview();
            isThinking = true;
            Content = CreateThinkingPill(label);
            MoveNear(anchor);
            Show();
            AnimateIn(Content as UIElement, 0.85);
        }

        public void AppendDelta(string req, int index, string delta)
        {
            // Deltas for any other request are dropped.
            if (req != requestId) return;
            string current;
            // Appends to any text already at that index, e.g. "Hel" then "lo" at index 0 yields
            // "Hello"; a new index starts from the empty string.
            deltas[index] = (deltas.TryGetValue(index, out current) ? current : "") + delta;
            // Only makes the window visible; Content is not changed here.
            if (!IsVisible) Show();
        }

        public void ShowCandidates(string req, List<string> next, DraftReviewModel nextReview = null)
        {
            if (req != requestId) return;
            // A review model takes precedence, and the plain list is then ignored.
            if (nextReview != null)
            {
                ShowReview(req, nextReview);
                return;
            }
            // Captured before anything changes, so the new content morphs in place when the bubble
            // was already showing, or scales in when it was hidden.
            bool wasVisible = IsVisible;
            ClearReview();
            candidates.Clear();
            // Blank drafts are dropped, e.g. ["Hi", " ", ""] leaves ["Hi"]; if none remain, an
            // error bubble replaces the drafts.
            candidates.AddRange(next.Where(c => !string.IsNullOrWhiteSpace(c)));
            if (candidates.Count == 0)
            {
                ShowError(req, "No draft available.");
                return;
            }
            isThinking = false;
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = Windows.HorizontalAlignment.Center, VerticalAlignment = Windows.VerticalAlignment.Center };
            var singleCandidate = candidates.Count == 1;
            for (var i = 0; i < candidates.Count; i++)
            {
                // Per-iteration copy: capturing the shared loop variable i instead would make
                // every chip see candidates.Count at click time and fail the bounds check.
                var idx = i;
                var chip = CreateCandidateChip(candidates[i], singleCandidate);
                // 6 px gap before every chip except the first.
                chip.Margin = new System.Windows.Thickness(i == 0 ? 0 : 6, 0, 0, 0);
                // The click is marked handled, then the chip's index goes down the paste path.
                chip.MouseLeftButtonUp += (_, e) => { e.Handled = true; SelectCandidate(idx); };
                row.Children.Add(chip);
            }
            // The row sits inside a bar with a close button that fades in on hover.
            Content = CreateCandidateBar(row);
            Show();
            if (wasVisible) AnimateMorph(Content as UIElement);
            else AnimateIn(Content as UIElement, 0.92);
        }

        /// <summary>
        /// Adopts a new review: clears selection, edit mode and busy state, mirrors the card texts
        /// into candidates, then renders and shows the panel at the stored anchor.
        /// </summary>
        private void ShowReview(string req, DraftReviewModel nextReview)
        {
            if (req != requestId) return;
            var wasVisible = IsVisible;
            review = nextReview;
            // Reset before rendering so a selection or edit from the previous review set does not
            // carry over.
            reviewState.Reset();
            // A new review is also what releases a pending approve or regenerate.
            reviewBusy = false;
            // Dropped so no handler reads text from an editor that belonged to the old review.
            reviewEditor = null;
            candidates.Clear();
            candidates.AddRange(nextReview.Candidates.Select(candidate => candidate.Text));
            isThinking = false;
            RenderReview();
            MoveNear(currentAnchor);
            Show();
            if (wasVisible) AnimateMorph(Content as UIElement);
            else AnimateIn(Content as UIElement, 0.96);
        }

        /// <summary>
        /// Rebuilds the whole review panel from review, reviewState and reviewBusy and assigns it
        /// to Content; it is called after every change, so no element is ever updated in place.
        /// </summary>
        private void RenderReview()
        {
            // Nothing to draw in chip mode or after ClearReview.
            if (review == null) return;
            // Fixed 520 px panel: header, divider, choices, then an optional divider and footer.
            var panel = new StackPanel { Orientation = Orientation.Vertical, Width = 520 };
            var header = new Grid { Margin = new System.Windows.Thickness(16, 14, 12, 12) };
            // Star column for the title and summary, auto column for the regenerate and close
            // buttons.
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });

            var leftHeader = new StackPanel { Orientation = Orientation.Vertical };
            var title = new StackPanel { Orientation = Orientation.Horizontal };
            title.Children.Add(new TextBlock
            {
                Text = "✦",
                FontSize = 15,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(74, 217, 196)),
                Margin = new System.Windows.Thickness(0, 0, 8, 0)
            });
            title.Children.Add(new TextBlock
            {
                Text = "Choose how to reply",
                FontSize = 15,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White
            });
            leftHeader.Children.Add(title);
            // The summary is capped at 420 px wide and 34 px tall, so longer text is cut off
            // rather than growing the header.
            leftHeader.Children.Add(new TextBlock
            {
                Text = review.SituationSummary,
                FontSize = 10,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(195, 205, 211)),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 420,
                MaxHeight = 34,
                Margin = new System.Windows.Thickness(0, 4, 0, 0)
            });
            // A transparent brush makes the whole header area hit-testable, not just the glyphs,
            // so all of it works as a drag handle.
            leftHeader.Background = System.Windows.Media.Brushes.Transparent;
            leftHeader.Cursor = Cursors.SizeAll;
            leftHeader.ToolTip = "Drag to move";
            leftHeader.MouseLeftButtonDown += (_, eventArgs) =>
            {
                // DragMove needs the left button held and throws InvalidOperationException
                // otherwise; that exception is caught and ignored.
                if (eventArgs.ChangedButton != MouseButton.Left) return;
                eventArgs.Handled = true;
                try { DragMove(); } catch (InvalidOperationException) { }
            };
            Grid.SetColumn(leftHeader, 0);
            header.Children.Add(leftHeader);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = Windows.VerticalAlignment.Top };
            // Regenerate is not routed through allowsEffect; RegenerateReview checks only busy
            // state, review and request id.
            actions.Children.Add(ReviewButton("↻", false, RegenerateReview, new Thickness(0), "Generate three new approaches"));
            // Close restores the host first, then clears the review, notifies dismissed and hides,
            // in the same order as OnEscape.
            actions.Children.Add(ReviewButton("×", false, () => { ExitReviewKeyboardFocus(restore: true); ClearReview(); dismissed(); Hide(); }, new System.Windows.Thickness(6, 0, 0, 0), "Close"));
                Grid.SetColumn(actions, 1);
            header.Children.Add(actions);
            panel.Children.Add(header);
            panel.Children.Add(ReviewDivider());

            var choices = new StackPanel { Orientation = Orientation.Vertical, Margin = new System.Windows.Thickness(12) };
            foreach (var candidate in review.Candidates)
            {
                choices.Children.Add(CreateReviewChoice(candidate));
            }
            panel.Children.Add(choices);

            // The footer appears only once a card is selected.
            if (reviewState.SelectedCandidateId != null)
            {
                panel.Children.Add(ReviewDivider());
                var footer = new Grid { Margin = new System.Windows.Thickness(16, 12, 16, 12) };
                footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
                footer.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
                // The Edit button is hidden while editing; Approve shows in both modes.
                if (!reviewState.IsEditing)
                {
                    var edit = ReviewButton("Edit", false, () =>
                    {
                        if (reviewBusy) return;
                        // Keeps text from an existing editor before edit mode starts, otherwise
                        // the stored edit.
                        reviewState.UpdateSelectedText(reviewEditor?.Text ?? reviewState.EditedText);
                        reviewState.BeginEditing();
                        // This render creates the TextBox and assigns reviewEditor before focus is
                        // requested.
                        RenderReview();
                        BeginKeyboardFocusMode();
                        // Focus is deferred through the dispatcher so it runs after the freshly
                        // rendered editor has been placed in the window.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            reviewEditor?.Focus();
                            Keyboard.Focus(reviewEditor);
                        }));
                    });
                    Grid.SetColumn(edit, 0);
                    edit.HorizontalAlignment = Windows.HorizontalAlignment.Left;
                    footer.Children.Add(edit);
                }
                // While busy the label reads Saving…; the button stays clickable, but
                // ApproveReview returns early.
                var approve = ReviewButton(reviewBusy ? "Saving…" : "Approve", true, ApproveReview);
                Grid.SetColumn(approve, 1);
                footer.Children.Add(approve);
                panel.Children.Add(footer);
            }

            var border = new Border
            {
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(214, 14, 18, 21)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(190, 105, 226, 216)),
                BorderThickness = new System.Windows.Thickness(1.25),
                CornerRadius = new System.Windows.CornerRadius(14),
                ClipToBounds = true,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 24,
                    ShadowDepth = 6,
                    Opacity = 0.24
                },
                Child = panel
            };
            Content = border;
        }

        /// <summary>
        /// Builds one choice card: a label badge, the text (or an editor for the selected card in
        /// edit mode) and a check badge when selected; a click selects the card.
        /// </summary>
        private UIElement CreateReviewChoice(DraftReviewCandidateModel candidate)
        {
            // Selection is decided at render time and captured by the click handler, which stays
            // correct because every selection change re-renders.
            var selected = candidate.CandidateId == reviewState.SelectedCandidateId;
            var selectedForegroundBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(15, 31, 31));
            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = Windows.GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            // Columns: badge, stretching text, check mark.
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = Windows.GridLength.Auto });

            var badge = new Border
            {
                Background = new System.Windows.Media.SolidColorBrush(
                    !selected
                        ? System.Windows.Media.Color.FromArgb(76, 74, 217, 196)
                        : System.Windows.Media.Color.FromRgb(74, 217, 196)),
                CornerRadius = new System.Windows.CornerRadius(7),
                Padding = new System.Windows.Thickness(9, 4, 9, 4),
                VerticalAlignment = Windows.VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = candidate.Label,
                    FontSize = 11,
                    FontWeight = System.Windows.FontWeights.Bold,
                    Foreground = !selected ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(117, 228, 218)) : selectedForegroundBrush
                }
            };
            Grid.SetColumn(badge, 0);
            content.Children.Add(badge);

            UIElement text;
            if (selected && reviewState.IsEditing)
            {
                // Stored in the field so approve, select and edit read its live text; only the
                // selected card can be in edit mode, so each render makes at most one editor.
                reviewEditor = new TextBox
                {
                    Text = reviewState.EditedText,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    AcceptsReturn = true,
                    MinHeight = 42,
                    MaxHeight = 64,
                    VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                    Background = System.Windows.Media.Brushes.Transparent,
                    Foreground = selected ? selectedForegroundBrush : System.Windows.Media.Brushes.White,
                    BorderThickness = new System.Windows.Thickness(0),
                    CaretBrush = selected ? selectedForegroundBrush : System.Windows.Media.Brushes.White,
                    Padding = new System.Windows.Thickness(2)
                };
                // Every keystroke updates reviewState, so the next render rebuilds the editor with
                // the same text.
                reviewEditor.TextChanged += (_, _) => reviewState.UpdateSelectedText(reviewEditor.Text);
                text = reviewEditor;
            }
            else
            {
                text = new TextBlock
                {
                    Text = selected ? reviewState.EditedText : candidate.Text,
                    FontSize = 12,
                    Foreground = selected ? selectedForegroundBrush : System.Windows.Media.Brushes.White,
                    TextWrapping = TextWrapping.Wrap,
                    MaxHeight = 86
                };
            }
            Grid.SetColumn(text, 1);
            if (text is FrameworkElement textElement) textElement.Margin = new System.Windows.Thickness(10, 1, 0, 0);
            content.Children.Add(text);

            if (selected)
            {
                var checkBadge = new Border
                {
                    Width = 18,
                    Height = 18,
                    Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(74, 217, 196)),
                    CornerRadius = new System.Windows.CornerRadius(9),
                    VerticalAlignment = Windows.VerticalAlignment.Top,
                    Margin = new System.Windows.Thickness(10, 1, 0, 0),
                    Child = new TextBlock
                    {
                        Text = "✓",
                        FontSize = 11,
                        FontWeight = System.Windows.FontWeights.Bold,
                        Foreground = selectedForegroundBrush,
                        HorizontalAlignment = Windows.HorizontalAlignment.Center,
                        VerticalAlignment = Windows.VerticalAlignment.Center
                    }
                };
                Grid.SetColumn(checkBadge, 2);
                content.Children.Add(checkBadge);
            }

            var border = new Border
            {
                Background = new System.Windows.Media.SolidColorBrush(
                    selected
                        ? System.Windows.Media.Color.FromArgb(208, 232, 252, 250)
                        : System.Windows.Media.Color.FromArgb(62, 255, 255, 255)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(
                    selected
                        ? System.Windows.Media.Color.FromArgb(199, 87, 219, 209)
                        : System.Windows.Media.Color.FromArgb(96, 255, 255, 255)),
                BorderThickness = new System.Windows.Thickness(selected ? 1.4 : 1),
                CornerRadius = new System.Windows.CornerRadius(12),
                Padding = new System.Windows.Thickness(11),
                Margin = new System.Windows.Thickness(0, 0, 0, 8),
                Cursor = Cursors.Hand,
                Child = content
            };
            border.MouseLeftButtonUp += (_, eventArgs) =>
            {
                // Ignored while busy, and on the card being edited, so clicks inside the editor do
                // not reselect and rebuild it; && binds tighter than ||.
                if (reviewBusy || selected && reviewState.IsEditing) return;
                eventArgs.Handled = true;
                SelectReviewCandidate(candidate.CandidateId);
            };
            return border;
        }

        /// <summary>
        /// Selects a card, passing the editor's live text so reviewState can keep it; nothing
        /// re-renders when Select declines.
        /// </summary>
        private void SelectReviewCandidate(string candidateId)
        {
            if (!allowsEffect(NativeAcceptanceEffect.Select)) return;
            if (reviewBusy || review == null) return;
            if (!reviewState.Select(review, candidateId, reviewEditor?.Text)) return;
            // Selecting ends any edit session and restores the host before the panel is rebuilt.
            ExitReviewKeyboardFocus(restore: true);
            // Cleared before rendering so that any editor the next render creates is the only one
            // referenced.
            reviewEditor = null;
            RenderReview();
        }

        /// <summary>
        /// Checks the selected text and reports the approval; the paste itself waits until the host
        /// calls CommitReview.
        /// </summary>
        private void ApproveReview()
        {
            if (!allowsEffect(NativeAcceptanceEffect.Execute)) return;
            if (reviewBusy || review == null || string.IsNullOrWhiteSpace(requestId)) return;
            // Stores the editor's latest text first so approval uses what is on screen.
            reviewState.UpdateSelectedText(reviewEditor?.Text ?? reviewState.EditedText);
            string approvedId;
            string approvedText;
            // 400 is the character limit handed to TryApproval; CommitReview later applies the
            // same 400 bound to finalText.
            if (!reviewState.TryApproval(review, 400, out approvedId, out approvedText)) return;
            ExitReviewKeyboardFocus(restore: true);
            // Busy is set before rendering so the footer shows Saving… and further clicks are
            // blocked until a reply arrives.
            reviewBusy = true;
            RenderReview();
            // CommitReview later compares the cycleId it receives against review.CycleId and the
            // candidate id against the local selection.
            emit(new
            {
                type = "draft_review_action",
                requestId,
                cycleId = review.CycleId,
                candidateSetVersion = review.CandidateSetVersion,
                action = "approve",
                candidateId = approvedId,
                text = approvedText
            });
        }

        /// <summary>
        /// Asks for a new review set; busy stays true until ShowReview delivers it or the review is
        /// cleared.
        /// </summary>
        private void RegenerateReview()
        {
            if (reviewBusy || review == null || string.IsNullOrWhiteSpace(requestId)) return;
            reviewBusy = true;
            // Editing ends before the render, so the panel shows read-only text while it waits.
            reviewState.EndEditing();
            ExitReviewKeyboardFocus(restore: true);
            RenderReview();
            emit(new
            {
                type = "draft_review_action",
                requestId,
                cycleId = review.CycleId,
                candidateSetVersion = review.CandidateSetVersion,
                action = "regenerate"
            });
        }

        /// <summary>
        /// 1 px faint white line between panel sections.
        /// </summary>
        private static Border ReviewDivider()
        {
            return new Border
            {
                Height = 1,
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(28, 255, 255, 255))
            };
        }

        /// <summary>
        /// A Border styled as a button: primary is filled teal with black text, secondary is faint
        /// white with grey text. Hover swaps between two prebuilt brushes, and a left-button
        /// release runs action.
        /// </summary>
        private static Border ReviewButton(
            string text,
            bool primary,
            Action action,
            Thickness? margin = null,
            string toolTip = null)
        {
            var idle = new System.Windows.Media.SolidColorBrush(
                primary
                    ? System.Windows.Media.Color.FromRgb(74, 217, 196)
                    : System.Windows.Media.Color.FromArgb(35, 255, 255, 255));
            var hover = new System.Windows.Media.SolidColorBrush(
                primary
                    ? System.Windows.Media.Color.FromRgb(108, 228, 213)
                    : System.Windows.Media.Color.FromArgb(56, 255, 255, 255));
            var button = new Border
            {
                Margin = margin ?? new System.Windows.Thickness(0),
                Padding = primary
                    ? new System.Windows.Thickness(15, 8, 15, 8)
                    : new System.Windows.Thickness(9, 6, 9, 6),
                Background = idle,
                CornerRadius = new System.Windows.CornerRadius(primary ? 10 : 8),
                Cursor = Cursors.Hand,
                ToolTip = toolTip,
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = primary ? 12 : 11,
                    FontWeight = System.Windows.FontWeights.Bold,
                    Foreground = primary
                        ? System.Windows.Media.Brushes.Black
                        : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(177, 188, 194))
                }
            };
            button.MouseEnter += (_, _) => button.Background = hover;
            button.MouseLeave += (_, _) => button.Background = idle;
            button.MouseLeftButtonUp += (_, eventArgs) =>
            {
                // Marked handled before action runs so the event stops bubbling.
                eventArgs.Handled = true;
                action();
            };
            return button;
        }

        /// <summary>
        /// Drops the review and its interaction state and ends keyboard focus mode without calling
        /// restoreHost; candidates, requestId and visibility are left as they are.
        /// </summary>
        private void ClearReview()
        {
            EndKeyboardFocusMode();
            review = null;
            reviewState.Reset();
            reviewBusy = false;
            reviewEditor = null;
        }

        /// <summary>
        /// Host-initiated close: restores the host and wipes the review, drafts and deltas, but
        /// does not call dismissed.
        /// </summary>
        public void DismissFromHost()
        {
            ExitReviewKeyboardFocus(restore: true);
            ClearReview();
            candidates.Clear();
            deltas.Clear();
            Hide();
        }

        /// <summary>
        /// Unlike the other entry points, takes req as the current request without comparing it.
        /// </summary>
        public void ShowError(string req, string message)
        {
            requestId = req;
            ClearReview();
            isThinking = false;
            Content = CreateErrorBubble(message);
            Show();
            AnimateIn(Content as UIElement, 0.92);
            // This auto-hides after 2.5 s unless a newer request has started since. The callback is
            // sent back to the UI thread through the dispatcher.
            System.Threading.Tasks.Task.Delay(2500).ContinueWith(_ => Dispatcher.BeginInvoke(new Action(() =>
            {
                // E.g. an error for request a at 0 s and ShowThinking for b at 1 s: at 2.5 s
                // requestId is b, so the pill stays.
                if (req != requestId) return;
                Hide();
            })));
        }

        /// <summary>
        /// Accepts the first option: in review mode it selects and approves the first card, which
        /// emits an approve action; in chip mode it pastes the first chip.
        /// </summary>
        public void SelectFirstCandidate()
        {
            if (!allowsEffect(NativeAcceptanceEffect.Select)) return;
            if (review != null && review.Candidates.Count > 0)
            {
                SelectReviewCandidate(review.Candidates[0].CandidateId);
                // Runs even if the selection call returned early, so it acts on whatever selection
                // reviewState then holds.
                ApproveReview();
                return;
            }
            if (candidates.Count > 0) SelectCandidate(0);
        }

        /// <summary>
        /// Host reply to an approve: after its checks, pastes the final text at the current focus
        /// and emits draft_review_paste_result with a fresh attempt id.
        /// </summary>
        public void CommitReview(string req, string cycleId, string candidateId, string finalText, string pasteToken)
        {
            if (!allowsEffect(NativeAcceptanceEffect.Paste)) return;
            // Any mismatch drops the call silently: a review must exist, request and cycle must
            // match, candidateId must be both selected locally and present in the review,
            // finalText must be non-blank and at most 400 chars, and pasteToken non-blank and at
            // most 512 chars. E.g. a 401-character finalText is ignored.
            if (review == null || req != requestId || review.CycleId != cycleId || reviewState.SelectedCandidateId != candidateId
                || !review.Candidates.Any(candidate => candidate.CandidateId == candidateId)
                || string.IsNullOrWhiteSpace(finalText) || finalText.Length > 400 || string.IsNullOrWhiteSpace(pasteToken) || pasteToken.Length > 512) return;
            // The "D" format gives the hyphenated 36-character form.
            var attemptId = Guid.NewGuid().ToString("D");
            ExitReviewKeyboardFocus(restore: false);
            var result = pasteApprovedReviewAtCurrentFocus(req, finalText);
            emit(new {
                type = "draft_review_paste_result",
                requestId,
                cycleId,
                pasteToken,
                attemptId,
                status = result.Success ? "pasted" : "failed",
                code = result.Success ? null : result.Code
            });
            // On failure busy is cleared so Approve works again, and the panel is redrawn and
            // shown at the anchor.
            if (!result.Success)
            {
                reviewBusy = false;
                RenderReview();
                MoveNear(currentAnchor);
                base.Show();
                return;
            }
            // On success the panel reports itself dismissed, drops the review and hides.
            emit(new { type = "panel_dismissed", reason = "pill_clicked" });
            ClearReview();
            Hide();
        }
        /// <summary>
        /// Chip path: pastes right away, once the effect gate, the bounds check and the paste gate
        /// all pass.
        /// </summary>
        private void SelectCandidate(int index)
        {
            if (!allowsEffect(NativeAcceptanceEffect.Select)) return;
            if (index < 0 || index >= candidates.Count) return;
            // The gate is reset per request in ShowThinking; when TryClaim refuses, the click does
            // nothing.
            if (!pasteAttemptGate.TryClaim(requestId)) return;
            var text = candidates[index];
            var result = paste(requestId, text);
            if (!result.Success)
            {
                // A failed paste leaves the bubble up with an error instead of hiding.
                ShowPasteError(requestId, result);
                return;
            }
            isThinking = false;
            emit(new { type = "pill_selected", requestId, index, text });
            emit(new { type = "panel_dismissed", reason = "pill_clicked" });
            Hide();
        }

        /// <summary>
        /// Clearing candidates leaves SelectFirstCandidate nothing to retry in chip mode.
        /// </summary>
        private void ShowPasteError(string req, PasteResult result)
        {
            candidates.Clear();
            // postcondition_unverified gets a check-the-app message; any other code gets a retry
            // hint.
            Content = CreateErrorBubble(result.Code == "postcondition_unverified"
                ? "Draft may have been staged. Check the app before trying again."
                : "Draft was not staged. Try the shortcut again.");
            Show();
            AnimateIn(Content as UIElement, 0.92);
            // panel_dismissed with reason paste_failed is emitted while the error bubble stays up
            // for up to 2.5 s.
            emit(new { type = "panel_dismissed", reason = "paste_failed" });
            System.Threading.Tasks.Task.Delay(2500)
                .ContinueWith(_ => Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Same stale check as in ShowError: a newer request keeps its own content.
                    if (req != requestId) return;
                    Hide();
                })));
        }

        /// <summary>
        /// Escape follows the same order as the review's close button.
        /// </summary>
        protected override void OnEscape()
        {
            ExitReviewKeyboardFocus(restore: true);
            ClearReview();
            dismissed();
            Hide();
        }

        /// <summary>
        /// E.g. "Generating replies" contains "generating" and shows a violet "Thinking" pill; any
        /// other label shows a cyan "Drafting" pill.
        /// </summary>
        private static UIElement CreateThinkingPill(string label)
        {
            var generating = label.Contains("generating", StringComparison.OrdinalIgnoreCase);
            var accent = generating
                ? System.Windows.Media.Color.FromRgb(167, 139, 250)
                : System.Windows.Media.Color.FromRgb(52, 207, 224);
            var content = new Grid { VerticalAlignment = Windows.VerticalAlignment.Center };
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = Windows.GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = Windows.GridLength.Auto });
            // The empty star column pushes the ellipsis glyph to the right edge.
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = Windows.GridLength.Auto });
            var spark = new TextBlock
            {
                Text = "✦",
                FontSize = 14,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = new System.Windows.Media.SolidColorBrush(accent),
                Margin = new System.Windows.Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(spark, 0);
            content.Children.Add(spark);
            var text = new TextBlock
            {
                Text = generating ? "Thinking" : "Drafting",
                FontSize = 12,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.White,
                VerticalAlignment = Windows.VerticalAlignment.Center
            };
            Grid.SetColumn(text, 1);
            content.Children.Add(text);
            var segment = new TextBlock
            {
                Text = "⋯",
                FontSize = 15,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(158, 169, 176)),
                VerticalAlignment = Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(4, -2, 0, 0)
            };
            Grid.SetColumn(segment, 3);
            content.Children.Add(segment);
            // Fixed 176×44 pill whose border reuses the accent colour with alpha 132.
            return new Border
            {
                Width = 176,
                Height = 44,
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(118, 14, 18, 21)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(132, accent.R, accent.G, accent.B)),
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(14),
                Padding = new System.Windows.Thickness(12, 0, 12, 0),
                ClipToBounds = true,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 16,
                    ShadowDepth = 2,
                    Opacity = 0.18
                },
                Child = content
            };
        }

        /// <summary>
        /// maxWidth - 28 allows for the 14 px padding on each side, so long text is trimmed with an
        /// ellipsis at 152 px instead of wrapping.
        /// </summary>
        private static Border CreateCandidateChip(string text, bool singleCandidate)
        {
            var idle = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(41, 43, 51));
            var hover = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(51, 54, 64));
            var maxWidth = 180.0;
            var chip = new Border
            {
                MaxWidth = maxWidth,
                Padding = new System.Windows.Thickness(14, 7, 14, 7),
                Background = idle,
                BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(42, 255, 255, 255)),
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(8),
                Cursor = Cursors.Hand,
                Focusable = false,
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = 13.5,
                    FontWeight = System.Windows.FontWeights.Medium,
                    Foreground = System.Windows.Media.Brushes.White,
                    TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                    TextWrapping = System.Windows.TextWrapping.NoWrap,
                    MaxWidth = maxWidth - 28
                }
            };
            chip.MouseEnter += (_, _) => chip.Background = hover;
            chip.MouseLeave += (_, _) => chip.Background = idle;
            return chip;
        }

        /// <summary>
        /// Overlays the chip row and a close button in one grid cell; the button starts invisible,
        /// fades to 1 over 160 ms while the mouse is over the bar and back to 0 when it leaves.
        /// </summary>
        private UIElement CreateCandidateBar(UIElement child)
        {
            var close = new Border
            {
                Width = 18, Height = 18,
                HorizontalAlignment = Windows.HorizontalAlignment.Right, VerticalAlignment = Windows.VerticalAlignment.Top,
                Margin = new System.Windows.Thickness(0, 5, 5, 0),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(88, 255, 255, 255)),
                CornerRadius = new System.Windows.CornerRadius(9),
                Cursor = Cursors.Hand,
                Opacity = 0,
                Child = CreateCloseIcon()
            };
            // Close only notifies dismissed and hides; candidates and requestId are kept.
            close.MouseLeftButtonUp += (_, e) => { e.Handled = true; dismissed(); Hide(); };
            var chrome = new Border
            {
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(15, 18, 23)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(28, 255, 255, 255)),
                BorderThickness = new System.Windows.Thickness(0),
                CornerRadius = new System.Windows.CornerRadius(12),
                Padding = new System.Windows.Thickness(8),
                MinWidth = 240,
                Height = 56,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 10,
                    ShadowDepth = 2,
                    Opacity = 0.14
                },
                Child = child
            };
            var grid = new Grid { MinWidth = 240, Height = 56 };
            grid.Children.Add(chrome);
            grid.Children.Add(close);
            grid.MouseEnter += (_, _) => close.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(160)));
            grid.MouseLeave += (_, _) => close.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(160)));
            return grid;
        }
        /// <summary>
        /// Two 9 px bars rotated by +45° and -45° about their centres cross to draw an X.
        /// </summary>
        private static Windows.Controls.Grid CreateCloseIcon()
        {
            var g = new Grid { Width = 9, Height = 9, HorizontalAlignment = Windows.HorizontalAlignment.Center, VerticalAlignment = Windows.VerticalAlignment.Center };
            g.Children.Add(CloseStroke(45));
            g.Children.Add(CloseStroke(-45));
            return g;
        }
        private static Border CloseStroke(double angle) => new Border
        {
            Width = 9, Height = 1.4, Background = System.Windows.Media.Brushes.White, CornerRadius = new System.Windows.CornerRadius(1),
            HorizontalAlignment = Windows.HorizontalAlignment.Center, VerticalAlignment = Windows.VerticalAlignment.Center,
            RenderTransformOrigin = new Point(.5, .5), RenderTransform = new System.Windows.Media.RotateTransform(angle)
        };

        /// <summary>
        /// Text wraps at 360 px; the bubble is at least 220×48.
        /// </summary>
        private static UIElement CreateErrorBubble(string message)
        {
            return new Border
            {
                MinWidth = 220,
                MinHeight = 48,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(219, 0, 0, 0)),
                CornerRadius = new System.Windows.CornerRadius(14),
                Padding = new System.Windows.Thickness(14, 10, 14, 10),
                Child = new TextBlock
                {
                    Text = message,
                    FontSize = 13,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = System.Windows.Media.Brushes.White,
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    MaxWidth = 360
                }
            };
        }

        /// <summary>
        /// Fades from 0 to 1 in 180 ms while scaling from scaleFrom to 1 in 260 ms; BackEase with
        /// amplitude 0.18 overshoots slightly past 1 before it settles. E.g. 0.92 grows the bubble
        /// from 92% of full size.
        /// </summary>
        private static void AnimateIn(UIElement element, double scaleFrom)
        {
            if (element == null) return;
            element.Opacity = 0;
            element.RenderTransformOrigin = new Point(0.5, 0.5);
            var scale = new ScaleTransform(scaleFrom, scaleFrom);
            element.RenderTransform = scale;
            var ease = new BackEase { Amplitude = 0.18, EasingMode = EasingMode.EaseOut };
            element.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(180)));
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
        }

        /// <summary>
        /// Gentler swap for a bubble already on screen: full opacity at once and a scale from 0.98
        /// to 1 over 140 ms.
        /// </summary>
        private static void AnimateMorph(UIElement element)
        {
            if (element == null) return;
            element.Opacity = 1;
            element.RenderTransformOrigin = new Point(0.5, 0.5);
            var scale = new ScaleTransform(0.98, 0.98);
            element.RenderTransform = scale;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(140)) { EasingFunction = ease });
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(140)) { EasingFunction = ease });
        }
    }
}
