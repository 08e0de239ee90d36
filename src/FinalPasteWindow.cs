/*
 * Shows a final-paste preview for the user to approve or cancel, and supplies the random nonce
 * used when approving. The window copies the preview's body, destination label and attachments
 * into FinalPastePreviewContent, builds its controls from that copy and exposes the same values
 * for inspection. Approval and cancellation are passed on through the two callbacks given to the
 * constructor. The nonce comes from the system cryptographic random generator.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelsaTra;

internal static class FinalPasteNonce
{
    /// <summary>
    /// 32 random bytes encoded as 64 lowercase hex characters.
    /// </summary>
    public static string Generate()
    {
        Span<byte> bytes = stackalloc byte[32];
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}

/// <summary>
/// Keeps the text the window is showing, so what is exposed always matches what was drawn; Clear
/// resets it to empty values.
/// </summary>
internal sealed class FinalPastePreviewContent
{
    public string Body { get; private set; } = "";

    public string Destination { get; private set; } = "";

    public System.Collections.Immutable.ImmutableArray<FinalPasteLocalAttachment> Attachments { get; private set; } =
        System.Collections.Immutable.ImmutableArray<FinalPasteLocalAttachment>.Empty;

    public void Set(
        string body,
        string destination,
        System.Collections.Immutable.ImmutableArray<FinalPasteLocalAttachment> attachments = default)
    {
        Body = body;
        Destination = destination;
        // A default array is stored as empty, so callers can check IsEmpty and enumerate without a
        // default check.
        Attachments = attachments.IsDefault
            ? System.Collections.Immutable.ImmutableArray<FinalPasteLocalAttachment>.Empty
            : attachments;
    }

    public void Clear()
    {
        Body = "";
        Destination = "";
        Attachments = System.Collections.Immutable.ImmutableArray<FinalPasteLocalAttachment>.Empty;
    }
}

internal sealed class FinalPasteWindow : NoActivateWindow
{
    private readonly FinalPastePreviewContent previewContent = new();
    private readonly Action approveClick;
    private readonly Action dismiss;

    internal string DisplayedBody => previewContent.Body;
    internal string DisplayedDestination => previewContent.Destination;
    internal System.Collections.Immutable.ImmutableArray<FinalPasteLocalAttachment> DisplayedAttachments =>
        previewContent.Attachments;
    internal static bool AllowsSyntheticApproval => false;

    public FinalPasteWindow(Action approveClick, Action dismiss)
    {
        this.approveClick = approveClick;
        this.dismiss = dismiss;
        // Enter is swallowed before it reaches any control, so no key press can trigger approval.
        PreviewKeyDown += (_, args) => { if (args.Key == Key.Enter) args.Handled = true; };
    }

    /// <summary>
    /// Rebuilds the whole content each call, reading the text from the stored copy rather than from
    /// the command.
    /// </summary>
    public void ShowPreview(ShowFinalPastePreviewCommand preview)
    {
        previewContent.Set(
            preview.BodyText,
            preview.Binding.Destination.DisplayLabel,
            preview.Attachments);
        var panel = new StackPanel { Orientation = Orientation.Vertical, Width = 420 };
        panel.Children.Add(new TextBlock
        {
            Text = "REVIEW EXACT TEXT",
            FontWeight = FontWeights.SemiBold,
            FontSize = 10,
            Foreground = new SolidColorBrush(Color.FromRgb(168, 173, 184)),
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Paste into " + previewContent.Destination,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 10),
            Foreground = new SolidColorBrush(Color.FromRgb(247, 247, 250)),
        });
        if (!previewContent.Attachments.IsEmpty)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "ATTACHMENTS",
                FontWeight = FontWeights.SemiBold,
                FontSize = 10,
                Margin = new Thickness(0, 0, 0, 4),
                Foreground = new SolidColorBrush(Color.FromRgb(168, 173, 184)),
            });
            foreach (var attachment in previewContent.Attachments)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = $"{attachment.FileName}\n{attachment.Utf8Bytes} bytes · SHA-256 {attachment.Sha256[..12]}…",
                    FontSize = 10,
                    FontFamily = new FontFamily("Consolas"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 6),
                    Foreground = new SolidColorBrush(Color.FromRgb(218, 222, 230)),
                });
            }
        }
        // Read-only and unwrapped, so line breaks and tabs appear exactly as they will be pasted;
        // scroll bars handle long text.
        panel.Children.Add(new TextBox
        {
            Text = previewContent.Body,
            IsReadOnly = true,
            IsReadOnlyCaretVisible = true,
            AcceptsReturn = true,
            AcceptsTab = true,
            TextWrapping = TextWrapping.NoWrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            MinHeight = 120,
            MaxHeight = 260,
            Padding = new Thickness(10),
            FontFamily = new FontFamily("Consolas"),
            FontSize = 11,
            Background = new SolidColorBrush(Color.FromRgb(24, 28, 34)),
            Foreground = new SolidColorBrush(Color.FromRgb(247, 247, 250)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(48, 255, 255, 255)),
        });

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
        };
        // Cancel and Escape both go to the same dismiss callback.
        row.Children.Add(ActionButton("Cancel", false, () => dismiss()));
        row.Children.Add(ActionButton("Approve paste", true, approveClick, new Thickness(8, 0, 0, 0)));
        panel.Children.Add(row);

        Content = Card(panel);
        // The window is positioned near the preview's anchor before it is shown.
        MoveNear(preview.Anchor);
        Show();
    }

    /// <summary>
    /// Drops both the stored text and the visual tree, so nothing from the old preview remains
    /// after hiding.
    /// </summary>
    public void ClearAndHide()
    {
        previewContent.Clear();
        Content = null;
        Hide();
    }

    protected override void OnEscape() => dismiss();

    /// <summary>
    /// A Border, not a Button, so it has no keyboard command of its own; only the left mouse button
    /// release handler runs the action. Primary buttons are green; others are translucent white,
    /// with a lighter shade on hover.
    /// </summary>
    private static Border ActionButton(
        string text,
        bool primary,
        Action onClick,
        Thickness? margin = null)
    {
        var normal = primary
            ? new SolidColorBrush(Color.FromRgb(33, 111, 82))
            : new SolidColorBrush(Color.FromArgb(22, 255, 255, 255));
        var hover = primary
            ? new SolidColorBrush(Color.FromRgb(42, 130, 97))
            : new SolidColorBrush(Color.FromArgb(38, 255, 255, 255));
        var button = new Border
        {
            Margin = margin ?? new Thickness(0),
            Padding = new Thickness(12, 7, 12, 7),
            CornerRadius = new CornerRadius(7),
            Background = normal,
            Cursor = Cursors.Hand,
            Child = new TextBlock
            {
                Text = text,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
            },
        };
        button.MouseEnter += (_, _) => button.Background = hover;
        button.MouseLeave += (_, _) => button.Background = normal;
        button.MouseLeftButtonUp += (_, args) =>
        {
            // Marked handled so the release goes no further than the button.
            args.Handled = true;
            onClick();
        };
        return button;
    }
}
