/*
 * Shows a non-activating card that describes a pending action and reports the user's choice by
 * passing anonymous event objects to the emit callback. The card shows a title, then either a
 * draft body or numbered steps with side-effect chips. ShowFlow stores the model and resets edit
 * state, and RenderFlow then rebuilds the whole content. Each button's handler leads into
 * ActivatePrimary, BeginInlineEdit, SubmitInlineEdit or EmitFlowActionAndDismiss. Copy, execute,
 * select and edit paths check the caller-supplied allowsEffect first, while dismissal does not.
 * The fields current and isEditing are shared state: RenderFlow reads isEditing to choose between
 * the edit form and the button row, so that flag must be set before any rerender.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelsaTra;

internal sealed class FlowWindow : NoActivateWindow
{
    /// <summary>
    /// Static brushes are shared by every render, while the elements that use them are rebuilt each
    /// time.
    /// </summary>
    private static readonly Brush FlowPrimaryBrush = new SolidColorBrush(Color.FromRgb(247, 247, 250));
    private static readonly Brush FlowSecondaryBrush = new SolidColorBrush(Color.FromRgb(168, 173, 184));

    /// <summary>
    /// Receives anonymous objects whose type field ("flow_action", "panel_dismissed" or "log")
    /// names the event.
    /// </summary>
    private readonly Action<object> emit;
    /// <summary>
    /// Given the model's draft body when the primary action is "copy".
    /// </summary>
    private readonly Action<string> copy;
    /// <summary>
    /// Decides whether an effect may run right now; a false result makes the calling handler return
    /// without doing anything.
    /// </summary>
    private readonly Func<NativeAcceptanceEffect, bool> allowsEffect;
    /// <summary>
    /// Model from the latest ShowFlow; while it is null, ActivatePrimary and BeginInlineEdit do
    /// nothing.
    /// </summary>
    private FlowModel? current;
    /// <summary>
    /// True while the inline edit form is drawn; RenderFlow branches on it.
    /// </summary>
    private bool isEditing;
    /// <summary>
    /// Text box of the current edit form; each edit render replaces it and ShowFlow clears it.
    /// </summary>
    private TextBox? editBox;

    public FlowWindow(Action<object> emit, Action<string> copy, Func<NativeAcceptanceEffect, bool> allowsEffect)
    {
        this.emit = emit;
        this.copy = copy;
        this.allowsEffect = allowsEffect;
        // Every way the flow goes away (escape, dismiss, hide_flow, a paste) ends an inline edit's
        // focus mode.
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible) EndKeyboardFocusModeAndRestoreForeground();
        };
    }

    /// <summary>
    /// A new model always opens in the normal layout, which drops any edit still open for the
    /// previous one; the flag is cleared before RenderFlow so the edit form is not drawn for the
    /// new model.
    /// </summary>
    public void ShowFlow(FlowModel model)
    {
        current = model;
        isEditing = false;
        EndKeyboardFocusModeAndRestoreForeground();
        editBox = null;
        RenderFlow(model);
        MoveNear(model.Anchor);
        Show();
    }

    /// <summary>
    /// Replaces Content entirely on each call, so entering and cancelling an edit can rerender
    /// freely. Order: header, title, divider, body or steps, then either the edit form or the
    /// button row.
    /// </summary>
    private void RenderFlow(FlowModel model)
    {
        var panel = new StackPanel { Orientation = Orientation.Vertical, Width = 252 };
        panel.Children.Add(new TextBlock
        {
            Text = "WELRAVIK WILL:",
            FontWeight = FontWeights.SemiBold,
            FontSize = 10,
            Foreground = FlowSecondaryBrush,
            Margin = new Thickness(0, 0, 0, 3),
        });
        // A blank or whitespace title falls back to a generic label; MaxHeight clips long titles
        // at 72.
        panel.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(model.Title) ? "Run this action" : model.Title,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            Foreground = FlowPrimaryBrush,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 72,
        });
        panel.Children.Add(Divider(10, 10));

        // A non-blank draft body takes precedence and the steps are not drawn at all.
        if (!string.IsNullOrWhiteSpace(model.DraftBody))
        {
            panel.Children.Add(new TextBlock
            {
                Text = model.DraftBody,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11,
                Foreground = FlowPrimaryBrush,
                MaxHeight = 120,
            });
        }
        else
        {
            var stepsPanel = new StackPanel { Orientation = Orientation.Vertical };
            foreach (var step in model.Steps)
            {
                // The margin depends on the ordinal value, not list position: a list whose first
                // step is numbered 2 still gets a 7-unit gap above its first row.
                var row = new DockPanel { Margin = new Thickness(0, step.Ordinal == 1 ? 0 : 7, 0, 0) };
                row.Children.Add(new TextBlock
                {
                    Text = step.Ordinal.ToString(),
                    Width = 18,
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Foreground = FlowSecondaryBrush,
                    TextAlignment = TextAlignment.Right,
                    Margin = new Thickness(0, 1, 7, 0),
                });
                var content = new StackPanel { MaxWidth = 210 };
                content.Children.Add(new TextBlock
                {
                    Text = step.Label,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 11,
                    Foreground = FlowPrimaryBrush,
                });
                content.Children.Add(SideEffectChip(step.SideEffect));
                row.Children.Add(content);
                stepsPanel.Children.Add(row);
            }

            // Steps scroll vertically once they pass 230 in height; horizontal scrolling is off so
            // labels wrap instead.
            var scroll = new ScrollViewer();
            scroll.Content = stepsPanel;
            scroll.MaxHeight = 230;
            scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            panel.Children.Add(scroll);
        }

        // The edit layout replaces the button row, and the early return keeps the normal buttons
        // out.
        if (isEditing)
        {
            editBox = new TextBox
            {
                MinHeight = 74,
                MaxHeight = 120,
                Margin = new Thickness(0, 12, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Background = new SolidColorBrush(Color.FromRgb(30, 33, 39)),
                Foreground = FlowPrimaryBrush,
                BorderBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                CaretBrush = FlowPrimaryBrush,
            };
            panel.Children.Add(editBox);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            // Cancel clears isEditing before rerendering so the button row comes back; it makes no
            // allowsEffect check.
            actions.Children.Add(FlowButton("Cancel", "Esc", FlowButtonKind.Ghost, () =>
            {
                isEditing = false;
                EndKeyboardFocusModeAndRestoreForeground();
                RenderFlow(model);
            }));
            actions.Children.Add(FlowButton("Apply edit", "Enter", FlowButtonKind.Primary, () => SubmitInlineEdit(model), new Thickness(8, 0, 0, 0)));
            panel.Children.Add(actions);
            Content = Card(panel);
            // Focus is deferred to a later dispatcher pass, after the new content has been
            // assigned to the window.
            Dispatcher.BeginInvoke(() => editBox?.Focus());
            return;
        }

        panel.Children.Add(Divider(10, 8));
        var bottom = new StackPanel { Orientation = Orientation.Horizontal };
        // Uses the "dismiss" action, which EmitFlowActionAndDismiss exempts from the Execute
        // check.
        bottom.Children.Add(FlowButton("Dismiss", "Esc", FlowButtonKind.Ghost, () => EmitFlowActionAndDismiss(model.RequestId, "dismiss", "flow_dismiss")));
        bottom.Children.Add(FlowButton("Edit", "E", FlowButtonKind.Secondary, BeginInlineEdit, new Thickness(6, 0, 0, 0)));
        if (model.SaveEnabled)
        {
            bottom.Children.Add(FlowButton("Save", "S", FlowButtonKind.Secondary, () => EmitFlowActionAndDismiss(model.RequestId, "save", "flow_save"), new Thickness(6, 0, 0, 0)));
        }

        // The label comes from the model, and the handler is the same public ActivatePrimary that
        // outside callers use.
        bottom.Children.Add(FlowButton(
            model.PrimaryButtonLabel,
            "Enter",
            FlowButtonKind.Primary,
            ActivatePrimary,
            new Thickness(6, 0, 0, 0)));
        panel.Children.Add(bottom);

        Content = Card(panel);
    }

    /// <summary>
    /// Negative horizontal margins let the 1-unit line reach 12 units past each side of the content
    /// column.
    /// </summary>
    private static Border Divider(double top, double bottom)
    {
        return new Border
        {
            Height = 1,
            Background = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255)),
            Margin = new Thickness(-12, top, -12, bottom),
        };
    }

    /// <summary>
    /// Matching ignores case, and sideEffect must not be null because ToLowerInvariant is called on
    /// it. "read" and "reversible" get their own wording and tint, and any other value, including
    /// an empty string, shows "No undo" in red.
    /// </summary>
    private static Border SideEffectChip(string sideEffect)
    {
        var label = sideEffect.ToLowerInvariant() switch
        {
            "read" => "Reads",
            "reversible" => "Undoable",
            _ => "No undo",
        };
        var tint = sideEffect.ToLowerInvariant() switch
        {
            "read" => Color.FromRgb(155, 211, 255),
            "reversible" => Color.FromRgb(178, 235, 191),
            _ => Color.FromRgb(255, 198, 198),
        };
        // Background and border reuse the tint at alpha 24 and 40; a corner radius of 999 makes a
        // pill shape at any chip height.
        var container = new Border
        {
            Margin = new Thickness(0, 5, 0, 0),
            Padding = new Thickness(6, 2, 6, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(999),
            Background = new SolidColorBrush(Color.FromArgb(24, tint.R, tint.G, tint.B)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(40, tint.R, tint.G, tint.B)),
            BorderThickness = new Thickness(1),
        };
        container.Child = new TextBlock
        {
            Text = label,
            FontSize = 9,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(tint),
        };
        return container;
    }

    /// <summary>
    /// Returns a styled Border rather than a Button, and it acts on left-button release. The
    /// shortcut text is only a label and binds no key here.
    /// </summary>
    private static Border FlowButton(string title, string shortcut, FlowButtonKind kind, Action onClick, Thickness? margin = null)
    {
        // Secondary and Ghost are both transparent at rest; they differ in border, hover tint and
        // text colour.
        var background = kind switch
        {
            FlowButtonKind.Primary => new SolidColorBrush(Color.FromRgb(51, 115, 235)),
            FlowButtonKind.Secondary => Brushes.Transparent,
            _ => Brushes.Transparent,
        };
        var hover = kind switch
        {
            FlowButtonKind.Primary => new SolidColorBrush(Color.FromRgb(61, 125, 245)),
            FlowButtonKind.Secondary => new SolidColorBrush(Color.FromArgb(26, 255, 255, 255)),
            _ => new SolidColorBrush(Color.FromArgb(18, 255, 255, 255)),
        };
        var border = new Border
        {
            Margin = margin ?? new Thickness(0),
            Padding = new Thickness(8, 5, 8, 5),
            Background = background,
            BorderBrush = kind == FlowButtonKind.Secondary ? new SolidColorBrush(Color.FromArgb(46, 255, 255, 255)) : Brushes.Transparent,
            BorderThickness = kind == FlowButtonKind.Secondary ? new Thickness(1) : new Thickness(0),
            CornerRadius = new CornerRadius(6),
            Cursor = System.Windows.Input.Cursors.Hand,
        };

        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 11,
            FontWeight = kind == FlowButtonKind.Primary ? FontWeights.SemiBold : FontWeights.Medium,
            Foreground = kind == FlowButtonKind.Ghost ? FlowSecondaryBrush : FlowPrimaryBrush,
        });
        stack.Children.Add(new TextBlock
        {
            Text = " " + shortcut,
            FontSize = 9,
            Foreground = kind == FlowButtonKind.Ghost ? FlowSecondaryBrush : FlowPrimaryBrush,
            Opacity = 0.7,
        });
        border.Child = stack;
        // Hover toggles between the two brushes captured above.
        border.MouseEnter += (_, _) => border.Background = hover;
        border.MouseLeave += (_, _) => border.Background = background;
        border.MouseLeftButtonUp += (_, e) =>
        {
            // Marks the release handled so it stops bubbling to parent elements.
            e.Handled = true;
            onClick();
        };
        return border;
    }

    /// <summary>
    /// The checks run in order: a model must be present, its required effect must be allowed, and
    /// no edit may be open. For example, PrimaryAction "send" needs Execute and then emits
    /// flow_action "send" and panel_dismissed with reason "flow_send".
    /// </summary>
    public void ActivatePrimary()
    {
        if (current is null)
        {
            return;
        }

        var requiredEffect = current.PrimaryAction == "copy"
            ? NativeAcceptanceEffect.Copy
            : NativeAcceptanceEffect.Execute;
        if (!allowsEffect(requiredEffect))
        {
            return;
        }

        if (isEditing)
        {
            // While editing, the request is logged as a warning instead of acting, so the edit
            // text is not lost.
            emit(new { type = "log", level = "warn", msg = "synthesize_flow_primary ignored: inline edit active" });
            return;
        }

        var model = current;
        if (model.PrimaryAction == "copy")
        {
            // The copy happens before EmitFlowActionAndDismiss, which checks Execute again because
            // "copy" is not navigation-only. If Execute is denied, the text is copied but no
            // events go out and the card stays shown.
            copy(model.DraftBody);
        }

        EmitFlowActionAndDismiss(model.RequestId, model.PrimaryAction, "flow_" + model.PrimaryAction);
    }

    /// <summary>
    /// Requires the Select effect rather than Execute, since opening the form changes nothing
    /// outside the card.
    /// </summary>
    private void BeginInlineEdit()
    {
        if (current is null)
        {
            return;
        }
        if (!allowsEffect(NativeAcceptanceEffect.Select))
        {
            return;
        }
        isEditing = true;
        // The window takes no activation on click, so the edit box would never see keystrokes
        // without focus mode.
        BeginKeyboardFocusMode();
        RenderFlow(current);
    }

    /// <summary>
    /// Text that is empty after trimming keeps the form open and returns focus to it. On success it
    /// emits edit_submit with the trimmed text, but it neither hides nor rerenders the window.
    /// </summary>
    private void SubmitInlineEdit(FlowModel model)
    {
        // A second click on the Apply button still on screen after a submit sends nothing.
        if (!isEditing || !allowsEffect(NativeAcceptanceEffect.Execute))
        {
            return;
        }

        // Without an edit box the text becomes an empty string and is treated as empty input.
        var text = editBox?.Text.Trim() ?? "";
        if (text.Length == 0)
        {
            editBox?.Focus();
            return;
        }

        isEditing = false;
        EndKeyboardFocusModeAndRestoreForeground();
        emit(new
        {
            type = "flow_action",
            requestId = model.RequestId,
            action = "edit_submit",
            editText = text,
        });
    }

    /// <summary>
    /// "dismiss" and "escape" skip the Execute check. Otherwise it emits flow_action and then
    /// panel_dismissed with the given reason, and hides the window, which ends focus mode through
    /// the IsVisibleChanged handler.
    /// </summary>
    private void EmitFlowActionAndDismiss(string requestId, string action, string reason)
    {
        var navigationOnly = action == "dismiss" || action == "escape";
        if (!navigationOnly && !allowsEffect(NativeAcceptanceEffect.Execute))
        {
            return;
        }

        emit(new { type = "flow_action", requestId, action });
        emit(new { type = "panel_dismissed", reason = reason });
        Hide();
    }

    /// <summary>
    /// Unlike the Dismiss button, this sends no flow_action and checks no effect. panel_dismissed
    /// goes out only once a model has been shown, but the window hides either way.
    /// </summary>
    protected override void OnEscape()
    {
        if (current is not null)
        {
            emit(new { type = "panel_dismissed", reason = "flow_escape" });
        }
        Hide();
    }

    private enum FlowButtonKind
    {
        Primary,
        Secondary,
        Ghost,
    }
}
