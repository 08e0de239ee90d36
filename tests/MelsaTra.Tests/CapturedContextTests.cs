/*
 * Checks how captured conversation text is prepared and graded for the model. Chrome and repeated
 * lines are dropped and the newest sixty are kept. UIA text is accepted or refused per app. The
 * WeChat hybrid joins UIA text with speakers taken from OCR geometry. Evidence status and
 * confidence fall as parts go missing.
 */
using System.Text.Json;
using Bounds = MelsaTra.OverlayHelper.ConversationBounds;
using Message = MelsaTra.OverlayHelper.ConversationMessage;

namespace MelsaTra.Tests;

public class CapturedContextTests
{
    [Fact]
    public void PreparedContextDropsChromeAndRepeatsAndKeepsTheNewestSixtyLines()
    {
        var text = string.Join("\n", Enumerable.Range(1, 60).Select(index => $"Them: line {index}")) +
            "\nChats\nAlice\nYou: ok see you\nOK SEE YOU\n12:45\n" +
            "Messages and calls are end-to-end encrypted. Only people in this chat can read, listen to or share them. Click to learn more.";
        var prepared = OverlayHelper.PrepareCapturedContextForModel(text, "WhatsApp.Root.exe", "Alice").Split('\n');
        Assert.Equal(60, prepared.Length);
        Assert.Equal("Them: line 2", prepared[0]);
        Assert.Equal("You: ok see you", prepared[^1]);
    }

    /// <summary>
    /// Outlook text passes only with From/To headers. WeChat text is refused even with speaker
    /// lines. Slack text with speaker lines passes, but a bare "ok" does not.
    /// </summary>
    [Theory]
    [InlineData("olk.exe", "From: Bob <bob@example.com>\nTo: You\nCan we meet on Thursday afternoon?", true)]
    [InlineData("olk.exe", "Can we meet on Thursday afternoon?\nSure, any time works", false)]
    [InlineData("Weixin.exe", "Them: are we still on for lunch\nYou: yes see you at noon", false)]
    [InlineData("slack.exe", "Them: are we still on for lunch\nYou: yes see you at noon", true)]
    [InlineData("slack.exe", "ok", false)]
    public void UiaContextIsAcceptedOnlyOutsideChatsAndOnlyWithOutlookHeaders(string bundleId, string text, bool accepted)
    {
        Assert.Equal(accepted, OverlayHelper.ShouldAcceptUiaContext(bundleId, text, null));
    }

    /// <summary>
    /// OCR snapshot whose speakers sit at distinct x positions and whose text has a misread "0n".
    /// That way a correct result proves the text came from the UIA lines. The low-confidence
    /// "Photo" entry is labelled Unknown.
    /// </summary>
    private static readonly OverlayHelper.ConversationSnapshot Geometry = new(
        "ocr_wechat",
        "Alice",
        [
            new Message("Them", "Are we still 0n for lunch", new Bounds(20, 0, 300, 20), 0.9),
            new Message("You", "Yes see you at noon", new Bounds(600, 40, 300, 20), 0.9),
            new Message("You", "Bring the slides", new Bounds(600, 80, 300, 20), 0.9),
            new Message("Unknown", "Photo", new Bounds(400, 120, 100, 20), 0.45),
        ],
        0.9,
        [],
        []);

    [Fact]
    public void WeChatHybridTakesTheTextFromUiaAndTheSpeakerFromOcrGeometry()
    {
        // The recipient name "Alice" drops out, and the two remaining UIA lines take the Them and
        // You speakers from the geometry.
        var context = OverlayHelper.BuildWeChatUiaHybridContext(["Are we still on for lunch?", "Alice", "Yes, see you at noon"], Geometry, "Alice");
        Assert.Equal("Them: Are we still on for lunch?\nYou: Yes, see you at noon", context!.Text);
        Assert.Equal("hybrid", context.Source);
        var evidence = JsonSerializer.SerializeToElement(context.Evidence);
        Assert.Equal(0.86, evidence.GetProperty("evidence_confidence").GetDouble());
        Assert.Equal(2, evidence.GetProperty("message_count").GetInt32());
    }

    [Theory]
    [InlineData(null, "Are we still on for lunch?|Yes, see you at noon")]
    [InlineData("Alice", "Are we still on for lunch?")]
    [InlineData("Alice", "Are we still on for lunch?|Photo 1|Photo 2|Photo 3|Yes, see you at noon")]
    [InlineData("Alice", "Yes, see you at noon|Bring the slides")]
    public void WeChatHybridNeedsRecipientCoverageAndBothSpeakers(string? recipient, string lines)
    {
        // Rows fail for no recipient, for a lone "Them" line, for three photo lines between the
        // messages, and for lines only "You" sent.
        Assert.Null(OverlayHelper.BuildWeChatUiaHybridContext(lines.Split('|'), Geometry, recipient));
    }

    [Theory]
    [InlineData("uia", "Them: hi there\nYou: hello", "Alice", "strong", 0.9, "", null)]
    [InlineData("ocr", "hi there", "Alice", "medium", 0.6, "speaker_attribution_missing", "windows_graphics_capture")]
    [InlineData("ocr", " ", null, "weak", 0.0, "conversation_text_missing,active_conversation_missing", "windows_graphics_capture")]
    public void TextEvidenceGradesByMissingParts(string source, string text, string? recipient, string status, double confidence, string reasons, string? captureMode)
    {
        var evidence = JsonSerializer.SerializeToElement(OverlayHelper.BuildTextContextEvidenceWireObject(source, text, recipient, true));
        Assert.Equal(status, evidence.GetProperty("evidence_status").GetString());
        Assert.Equal(confidence, evidence.GetProperty("evidence_confidence").GetDouble());
        Assert.Equal(reasons, string.Join(',', evidence.GetProperty("diagnostic_reason_codes").EnumerateArray().Select(code => code.GetString())));
        Assert.Equal(captureMode, evidence.GetProperty("capture_mode").GetString());
    }
}
