using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelsaTra;

/// <summary>
/// The host drives the dock's phases; the window only reports the user's choice as a
/// screen_task_action and never acts on the screen itself.
/// </summary>
internal sealed class ScreenTaskDockWindow : NoActivateWindow
{
    private const double DockWidth = 320;
    private static readonly Brush DockPrimaryBrush = new SolidColorBrush(Color.FromRgb(247, 247, 250));
    private static readonly Brush DockSecondaryBrush = new SolidColorBrush(Color.FromRgb(168, 173, 184));
    private static readonly Brush DockAccentBrush = new SolidColorBrush(Color.FromRgb(51, 115, 235));
    private static readonly Brush DockOutlineBrush = new SolidColorBrush(Color.FromArgb(46, 255, 255, 255));

    private readonly Action<object> emit;
    private ScreenTaskDockCommand? current;
    private TextBox? instructionBox;
    private string? editingCandidateId;

    public ScreenTaskDockWindow(Action<object> emit)
    {
        this.emit = emit;
    }

    /// <summary>
    /// Every show rebuilds the card and drops any typing, as FlowWindow does, so text typed for one
    /// phase never carries into the next.
    /// </summary>
    public void ShowCommand(ScreenTaskDockCommand command)
    {
        current = command;
        editingCandidateId = null;
        EndKeyboardFocusModeAndRestoreForeground();
        Render(command);
        // The command carries no anchor, so the dock sits at the top right of the work area, clear
        // of the taskbar and of the progress window at the bottom right.
        var work = SystemParameters.WorkArea;
        Left = work.Right - DockWidth - 26 - 16;
        Top = work.Top + 16;
        Show();
    }

    /// <summary>
    /// A hide for an older request is ignored, so it cannot close the dock of a newer one.
    /// </summary>
    public void HideRequest(string requestId)
    {
        if (current?.RequestId == requestId) Clear();
    }

    public void ActivatePrimary()
    {
        if (current is { Phase: "proposed", Candidates.Count: > 0 }) Select(current.Candidates[0]);
    }

    public void CancelForReplacement()
    {
        if (current is null) return;
        EmitAction("cancel");
        Clear();
    }

    public void Shutdown() => Clear();

    protected override void OnEscape()
    {
        if (current is not null) EmitAction("dismiss");
        Clear();
    }

    private void Render(ScreenTaskDockCommand command)
    {
        var panel = new StackPanel { Orientation = Orientation.Vertical, Width = DockWidth };
        panel.Children.Add(TextLine((command.AppLabel + " · " + command.ScopeLabel).ToUpperInvariant(), 10, DockSecondaryBrush, FontWeights.SemiBold));
        panel.Children.Add(TextLine(command.Phase switch
        {
            "understanding" => "Understanding this screen…",
            "proposed" => "Suggested tasks",
            "empty" => "No task found here",
            "saving" => "Saving the task…",
            "saved" => "Task saved",
            _ => "Something went wrong",
        }, 13, DockPrimaryBrush, FontWeights.SemiBold, 3));
        if (command.Message is not null) panel.Children.Add(TextLine(command.Message, 11, DockSecondaryBrush, top: 4));

        var proposed = command.Phase == "proposed";
        var list = new StackPanel { Orientation = Orientation.Vertical };
        foreach (var candidate in command.Candidates) list.Children.Add(CandidateView(candidate, proposed));
        if (command.Candidates.Count > 0)
        {
            panel.Children.Add(new ScrollViewer
            {
                Content = list,
                MaxHeight = 340,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            });
        }

        // Only a proposal or an empty result waits for the user's own words; the other phases are
        // the host's work in progress or its outcome.
        var typing = proposed || command.Phase == "empty";
        if (typing)
        {
            panel.Children.Add(TextLine("Or say what to do:", 10, DockSecondaryBrush, top: 10));
            instructionBox = new TextBox
            {
                MinHeight = 28,
                MaxHeight = 90,
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Background = new SolidColorBrush(Color.FromRgb(30, 33, 39)),
                Foreground = DockPrimaryBrush,
                BorderBrush = DockOutlineBrush,
                CaretBrush = DockPrimaryBrush,
            };
            // The window takes no activation on click, so the box would never see keystrokes
            // without focus mode.
            instructionBox.PreviewMouseLeftButtonDown += (_, _) => BeginTyping();
            instructionBox.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter) return;
                e.Handled = true;
                SubmitText();
            };
            panel.Children.Add(instructionBox);
        }
        else instructionBox = null;

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        var running = command.Phase is "understanding" or "saving";
        buttons.Children.Add(DockButton(running ? "Cancel" : "Dismiss", false, () => EndWith(running ? "cancel" : "dismiss")));
        if (proposed || command.Phase == "saved")
            buttons.Children.Add(DockButton("Review", false, () => EmitAction("review"), new Thickness(6, 0, 0, 0)));
        if (typing) buttons.Children.Add(DockButton("Send", true, SubmitText, new Thickness(6, 0, 0, 0)));
        panel.Children.Add(buttons);
        Content = Card(panel);
    }

    private UIElement CandidateView(ScreenTaskDockCandidate candidate, bool selectable)
    {
        var view = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0, 10, 0, 0) };
        view.Children.Add(TextLine(candidate.Objective, 12, DockPrimaryBrush, FontWeights.SemiBold));
        view.Children.Add(TextLine(candidate.WhyNow, 11, DockSecondaryBrush, top: 2));
        view.Children.Add(TextLine(
            ClassLabel(candidate.EffectClass) + " · " + ClassLabel(candidate.EstimatedTimeClass) + " · " +
            ClassLabel(candidate.EstimatedCostClass) + " cost", 10, DockSecondaryBrush, top: 4));
        foreach (var decision in candidate.MissingDecisions)
            view.Children.Add(TextLine("Decide: " + decision, 10, DockSecondaryBrush, top: 2));
        if (selectable)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            row.Children.Add(DockButton("Do this", true, () => Select(candidate)));
            row.Children.Add(DockButton("Edit", false, () => BeginEdit(candidate), new Thickness(6, 0, 0, 0)));
            view.Children.Add(row);
        }
        return view;
    }

    private void Select(ScreenTaskDockCandidate candidate) => EmitAction("select", candidate.CandidateId);

    /// <summary>
    /// The candidate's objective goes into the box; what is sent from there selects this
    /// candidate with the edited objective.
    /// </summary>
    private void BeginEdit(ScreenTaskDockCandidate candidate)
    {
        if (instructionBox is null) return;
        editingCandidateId = candidate.CandidateId;
        instructionBox.Text = candidate.Objective;
        BeginTyping();
    }

    private void BeginTyping()
    {
        if (!KeyboardFocusModeActive) BeginKeyboardFocusMode();
        // Deferred so the focus lands after the click or rebuild that led here.
        Dispatcher.BeginInvoke(() => instructionBox?.Focus());
    }

    /// <summary>
    /// ToWireObject throws on blank or overlong text, so the text is checked here first; a refused
    /// text sends nothing and the box keeps focus.
    /// </summary>
    private void SubmitText()
    {
        var text = instructionBox?.Text.Trim() ?? "";
        if (!ScreenTaskDockProtocol.IsBoundedNonEmpty(text, 4000))
        {
            if (instructionBox is not null) BeginTyping();
            return;
        }
        // The foreground goes back first, so the host's next capture sees the app, not the dock.
        EndKeyboardFocusModeAndRestoreForeground();
        if (editingCandidateId is not null) EmitAction("select", editingCandidateId, text);
        else EmitAction("instruct", objectiveOverride: text);
        editingCandidateId = null;
    }

    private void EmitAction(string action, string? candidateId = null, string? objectiveOverride = null)
    {
        if (current is null) return;
        emit(new ScreenTaskDockAction(current.RequestId, action, candidateId, objectiveOverride).ToWireObject());
    }

    private void EndWith(string action)
    {
        EmitAction(action);
        Clear();
    }

    private void Clear()
    {
        current = null;
        instructionBox = null;
        editingCandidateId = null;
        EndKeyboardFocusModeAndRestoreForeground();
        Content = null;
        Hide();
    }

    private static string ClassLabel(string value)
    {
        var words = value.Replace('_', ' ');
        return char.ToUpperInvariant(words[0]) + words[1..];
    }

    private static TextBlock TextLine(string text, double size, Brush brush, FontWeight? weight = null, double top = 0)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = size,
            Foreground = brush,
            FontWeight = weight ?? FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, top, 0, 0),
        };
    }

    private static Border DockButton(string title, bool primary, Action onClick, Thickness? margin = null)
    {
        var border = new Border
        {
            Margin = margin ?? new Thickness(0),
            Padding = new Thickness(8, 5, 8, 5),
            Background = primary ? DockAccentBrush : Brushes.Transparent,
            BorderBrush = primary ? Brushes.Transparent : DockOutlineBrush,
            BorderThickness = new Thickness(primary ? 0 : 1),
            CornerRadius = new CornerRadius(6),
            Cursor = Cursors.Hand,
            Child = new TextBlock
            {
                Text = title,
                FontSize = 11,
                FontWeight = primary ? FontWeights.SemiBold : FontWeights.Medium,
                Foreground = DockPrimaryBrush,
            },
        };
        border.MouseEnter += (_, _) => border.Opacity = 0.85;
        border.MouseLeave += (_, _) => border.Opacity = 1;
        // Handled, so the click does not bubble on to the card once the button has acted.
        border.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            onClick();
        };
        return border;
    }
}
