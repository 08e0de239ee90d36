/*
 * Tests the OverlayHelper heuristics that find who an Outlook message is addressed to. They cover
 * reading one "To" line, deciding whether text looks like a recipient, scanning OCR text for the
 * lowest composer recipient, choosing between composer, context and sender, and building the
 * context evidence object.
 */
using System.Text.Json;

namespace MelsaTra.Tests;

public class OutlookRecipientTests
{
    [Theory]
    [InlineData("To: Alice Smith", "Alice Smith")]
    [InlineData("  To：\u200B Alice   Smith ; ", "Alice Smith")]
    [InlineData("to: Alice <alice@example.com>", "Alice <alice@example.com>")]
    [InlineData(null, null)]
    [InlineData("To:   ", null)]
    [InlineData("To: You", null)]
    public void ExtractsTheComposerRecipientOfAToLine(string? line, string? expected)
    {
        // A full-width colon, a zero-width space, repeated spaces and a trailing semicolon are all
        // stripped, while an empty name or "You" gives null.
        Assert.Equal(expected, OverlayHelper.ExtractOutlookComposerRecipientName(line));
    }

    [Theory]
    [InlineData("Alice Smith", true)]
    [InlineData("alice.smith@example.com", true)]
    [InlineData("\"Alice Smith\" <alice.smith@example.com>", true)]
    [InlineData("You", true)]
    [InlineData("Cc", false)]
    [InlineData("Subject: Lunch", false)]
    [InlineData("Yesterday", false)]
    [InlineData("Mon 3/4/2024 10:15 AM", false)]
    [InlineData("Pop out", false)]
    [InlineData("More actions", false)]
    [InlineData("Send", false)]
    [InlineData("alice.smith@", false)]
    [InlineData("WhatsApp <a@example.com>", false)]
    public void TellsRecipientTextFromHeaderChromeAndComposeWords(string text, bool expected)
    {
        // Names, addresses and "You" pass; field labels, dates, toolbar words, a partial address
        // and a "WhatsApp" display name do not.
        Assert.Equal(expected, OverlayHelper.IsLikelyOutlookComposerRecipientText(text));
    }

    [Theory]
    [InlineData("To: Bob Jones\nThanks for the notes\nTo: Alice Smith", "Alice Smith")]
    [InlineData("Send Discard\r\nTo\r\nAlice Smith Cc Bcc\r\nAdd a subject", "Alice Smith")]
    [InlineData("To Alice Smith Cc Bcc", "Alice Smith")]
    [InlineData("To: Alice Smith\nTo: You", "Alice Smith")]
    [InlineData("To Cc Bcc\nSubject", null)]
    [InlineData("Today 10:15\nTomorrow works", null)]
    [InlineData(null, null)]
    public void ReadsTheLowestComposerRecipientFromOcr(string? rawText, string? expected)
    {
        // The last recipient line wins, a bare "To" label takes the next line, trailing "Cc Bcc"
        // is cut off, and a later "To: You" does not replace a real name.
        Assert.Equal(expected, OverlayHelper.ExtractOutlookComposerRecipientNameFromOcr(rawText));
    }

    [Theory]
    [InlineData(" Carol ", "From: Bob Jones\nTo: Alice Smith", "Carol")]
    [InlineData(null, "From: Bob Jones\nTo: Dana\nHi\nTo: Alice Smith", "Alice Smith")]
    [InlineData(null, "From: Bob Jones\nTo: You\nHi there", "Bob Jones")]
    public void ResolvesComposerThenContextThenSender(string? composer, string context, string expected)
    {
        // A trimmed composer name comes first; otherwise the last "To" name in the context is
        // used, and when that is "You" the "From" sender is used.
        Assert.Equal(expected, OverlayHelper.ResolveOutlookRecipientName(composer, context));
    }

    [Theory]
    [InlineData("From: Bob\nTo\nYou\nAre you free on Friday?", null, "Them")]
    [InlineData("From: Me\nTo\nAlice <alice@example.com>\nAre you free on Friday?", "alice@example.com", "You")]
    [InlineData("From: Bob\nTo\nMon 3/4/2024 10:15 AM\nAre you free on Friday?", null, null)]
    public void OutlookEvidenceTakesTheRecipientLineUnderABareToLabel(string context, string? composer, string? speaker)
    {
        // The line under a bare "To" label decides the speaker: "You" gives "Them", a line
        // matching the composer address gives "You", and a date gives no evidence at all.
        var evidence = OverlayHelper.BuildOutlookContextEvidenceWireObject(context, composer);
        if (speaker is null)
        {
            Assert.Null(evidence);
            return;
        }
        using var json = JsonDocument.Parse(JsonSerializer.Serialize(evidence));
        Assert.Equal(speaker, json.RootElement.GetProperty("messages")[0].GetProperty("speaker").GetString());
    }
}
