/*
 * Checks that the WhatsApp composer capture region is absent below a 360-pixel width, then stays
 * inside the window and never moves left as the width grows.
 */
namespace MelsaTra.Tests;

public class ChatGeometryTests
{
    [Fact]
    public void WhatsAppComposerRegionGrowsWithTheWindowAndStaysInside()
    {
        Assert.Null(OverlayHelper.ComputeComposerCaptureRegion("WhatsApp.exe", 359, 900));
        // Starting at zero means the first region only needs a non-negative left edge.
        var previous = 0;
        for (var width = 360; width <= 4000; width++)
        {
            var region = OverlayHelper.ComputeComposerCaptureRegion("WhatsApp.exe", width, 900)!;
            Assert.True(region.Left >= previous && region.Left + region.Width <= width, $"whatsapp {width}");
            previous = region.Left;
        }
    }
}
