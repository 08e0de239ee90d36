/*
 * Checks that FinalPasteNonce.Generate yields 64 lowercase hex characters and differs between two
 * calls.
 */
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
}
