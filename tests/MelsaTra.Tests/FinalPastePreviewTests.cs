namespace MelsaTra.Tests;

public class FinalPastePreviewTests
{
    [Fact]
    public void NonceIsFreshLowercaseHexOf32Bytes()
    {
        var nonce = FinalPasteNonce.Generate();

        Assert.Matches("^[0-9a-f]{64}$", nonce);
        Assert.NotEqual(nonce, FinalPasteNonce.Generate());
    }

    [Fact]
    public void PreviewContentNeverHoldsDefaultAttachmentsAndClearsEverything()
    {
        var content = new FinalPastePreviewContent();
        content.Set("body", "Notes");
        Assert.Equal(("body", "Notes", false, true), (content.Body, content.Destination, content.Attachments.IsDefault, content.Attachments.IsEmpty));

        content.Clear();
        Assert.Equal(("", ""), (content.Body, content.Destination));
    }
}
