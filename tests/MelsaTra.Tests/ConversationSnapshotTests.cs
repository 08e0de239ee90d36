/*
 * Tests how OCR lines, each a text with a left edge, top, width and height, become
 * speaker-attributed conversation snapshots for WhatsApp and WeChat. Lines on the left side are
 * read as the other person ("Them") and lines on the right as the user ("You"), while stray lines
 * such as times are rejected. The usable-context methods then render the snapshot as "Them:/You:"
 * text, or return null when a quality reason or low confidence blocks it. A last test merges a
 * Chinese OCR pass into a primary pass.
 */
using Line = MelsaTra.OverlayHelper.OcrObservedLine;

namespace MelsaTra.Tests;

public class ConversationSnapshotTests
{
    /// <summary>
    /// Height is fixed at 20, so each test gives only text, left, top and width.
    /// </summary>
    private static Line L(string text, double left, double top, double width) => new(text, left, top, width, 20);

    [Fact]
    public void OcrLinesBecomeSpeakerAttributedMergedMessages()
    {
        // The lines are given out of order, yet the context puts the top-0 line first, so the
        // snapshot orders lines by their top edge.
        var snapshot = OverlayHelper.BuildWhatsAppConversationSnapshot(
            [
                L("Yes, see you at eight", 600, 100, 380),
                L("Are you coming tonight?", 20, 0, 300),
                L("Let me know soon", 20, 24, 200),
                L("12:30", 900, 50, 60),
                // Centred between the sides, but aligned under the user's bubble.
                L("and bring snacks", 300, 124, 400),
            ],
            1000,
            " Alice ");

        Assert.Equal("ocr_whatsapp", snapshot.Source);
        // The recipient passed as " Alice " comes back trimmed.
        Assert.Equal("Alice", snapshot.RecipientName);
        Assert.Equal(["12:30"], snapshot.RejectedLines);
        Assert.Empty(snapshot.QualityReasons);
        // The two "You" lines span from left 300 to 600 + 380 = 980, giving width 680, and from
        // top 100 to 124 + 20 = 144, giving height 44.
        Assert.Equal(new OverlayHelper.ConversationBounds(300, 100, 680, 44), snapshot.Messages[1].Bounds);
        // 0.35 attribution + 0.2 alternation + 0.2 recipient + 0.9 * 0.25 OCR - 1/5 * 0.15 rejected.
        Assert.Equal(0.945, snapshot.Confidence);
        // Lines from the same speaker are joined with a space, and each change of speaker starts a
        // new line.
        Assert.Equal(
            "Them: Are you coming tonight? Let me know soon\nYou: Yes, see you at eight and bring snacks",
            OverlayHelper.GetUsableWhatsAppConversationContext(snapshot));
    }

    [Fact]
    public void ShortNumericBodyIsAnOcrArtifactOnlyInWhatsApp()
    {
        // "42" sits at left 900, on the user's side, and is the only line that differs between the
        // two apps' results.
        Line[] lines = [L("Are you coming tonight?", 20, 0, 300), L("42", 900, 60, 30)];
        var whatsApp = OverlayHelper.BuildWhatsAppConversationSnapshot(lines, 1000, "Alice");
        Assert.Equal(["numeric_whatsapp_ocr"], whatsApp.QualityReasons);
        Assert.Null(OverlayHelper.GetUsableWhatsAppConversationContext(whatsApp));
        // The same lines in WeChat raise no quality reason and give usable context.
        var weChat = OverlayHelper.BuildWeChatConversationSnapshot(lines, 1000, "Alice");
        Assert.Equal("Them: Are you coming tonight?\nYou: 42", OverlayHelper.GetUsableChatConversationContext(weChat));
    }

    // With the recipient known the confidence is 0.8, so only the quality reason blocks use;
    // without it the confidence falls to 0.6.
    [Theory]
    [InlineData("你 好 吗", "Alice", "fragmented_cjk_ocr")]
    [InlineData("th e quick brown f ox", "Alice", "fragmented_latin_ocr")]
    [InlineData("Are you coming tonight?", null, null)]
    public void SnapshotIsUnusableForOcrFragmentsOrLowConfidence(string text, string? recipient, string? reason)
    {
        var snapshot = OverlayHelper.BuildWeChatConversationSnapshot([L(text, 20, 0, 300), L("12:30", 20, 30, 60)], 1000, recipient);
        // The clean text has no expected reason, so in that case only the missing recipient makes
        // the snapshot unusable.
        Assert.Equal(reason is null ? [] : [reason], snapshot.QualityReasons);
        Assert.False(snapshot.IsUsable);
        Assert.Null(OverlayHelper.GetUsableChatConversationContext(snapshot));
    }

    [Fact]
    public void ChineseSupplementAddsNewLinesAndReplacesOnlyAMisreadLatinLine()
    {
        // The first array is the primary pass and the second is the supplement. "哈喽" at (12, 10)
        // replaces the Latin misread "he11o" at (10, 10). The blank line is dropped, and "你好"
        // stays even though "再见" sits two pixels lower. "新的" has no counterpart and is added,
        // while the Latin-only supplement line is not.
        var merged = OverlayHelper.MergeChatOcrObservedLines(
            [L("he11o", 10, 10, 100), L("   ", 10, 40, 100), L("你好", 10, 100, 100)],
            [L("哈喽", 12, 10, 100), L("再见", 10, 102, 100), L("新的", 10, 50, 100), L("latin only", 10, 200, 100)]);
        // The result is ordered by top: 10, 50, 100.
        Assert.Equal(["哈喽", "新的", "你好"], merged.Select(line => line.Text));
    }
}
