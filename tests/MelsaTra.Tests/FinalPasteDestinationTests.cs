/*
 * Tests the final paste checks. One is the postcondition that the text after the paste holds one
 * more copy of the pasted text than before, with CRLF and LF treated alike; the other is the
 * Windows adapter's comparison of an expected destination with the current one.
 */
namespace MelsaTra.Tests;

public class FinalPasteDestinationTests
{
    /// <summary>
    /// A null before counts as no copies; "there!" keeps one copy, the same count as before; a null
    /// after or an empty expected text always fails.
    /// </summary>
    [Theory]
    [InlineData("Hi", "Hi there", "there", true)]
    [InlineData(null, "there", "there", true)]
    [InlineData("a\r\nb", "a\r\nb\r\na\r\nb", "a\nb", true)]
    [InlineData("there", "there", "there", false)]
    [InlineData("there", "there!", "there", false)]
    [InlineData("Hi", null, "Hi", false)]
    [InlineData("Hi", "Hi x", "", false)]
    public void PostconditionNeedsOneMoreCopyOfThePastedText(string? before, string? after, string expected, bool verified)
    {
        Assert.Equal(verified, FinalPastePostcondition.IsVerified(before, after, expected));
    }

    [Fact]
    public void CompareNamesAChangedOrMissingDestination()
    {
        // The destinations differ only in control fingerprint, which is enough to give
        // "destination_changed", while a null current destination gives "destination_unavailable".
        var expected = Destination("fp-1");
        Assert.Null(WindowsFinalPasteDestinationAdapter.Compare(expected, Destination("fp-1")));
        Assert.Equal("destination_changed", WindowsFinalPasteDestinationAdapter.Compare(expected, Destination("fp-2")));
        Assert.Equal("destination_unavailable", WindowsFinalPasteDestinationAdapter.Compare(expected, null));
    }

    private static FinalPasteWindowsDestination Destination(string controlFingerprint) => new(
        42, "Chat", null!, null!, ["recipient_label", "context_fingerprint"],
        new FinalPasteWindowsApp("slack.exe", null!), new FinalPasteWindowsWindow("0x1A2B"),
        new FinalPasteWindowsControl(controlFingerprint, "Edit"));
}
