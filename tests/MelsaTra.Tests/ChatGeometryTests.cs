namespace MelsaTra.Tests;

public class ChatGeometryTests
{
    [Fact]
    public void ChatPaneInsetsGrowWithTheWindowAndKeepEveryRegionInside()
    {
        int previousWeChat = 0, previousWhatsApp = 0;
        for (var width = 360; width <= 4000; width++)
        {
            var region = OverlayHelper.ComputeComposerCaptureRegion("WhatsApp.exe", width, 900)!;
            Assert.True(region.Left >= previousWhatsApp && region.Left + region.Width <= width, $"whatsapp {width}");
            previousWhatsApp = region.Left;

            // CaptureChatOcrContext's pane: the inset, then at least 180 px, then a 12..32 px margin.
            var weChat = OverlayHelper.ComputeWeChatChatLeftInset(width);
            Assert.True(weChat >= previousWeChat && weChat + 180 + Math.Clamp(width / 40, 12, 32) <= width, $"wechat {width}");
            previousWeChat = weChat;
        }
    }

    [Theory]
    [InlineData(100, 0)]
    [InlineData(260, 78)]
    [InlineData(600, 378)]
    [InlineData(1000, 758)]
    public void WeChatPaneSitsBetweenHeaderAndComposer(int height, int expected)
    {
        Assert.Equal(expected, OverlayHelper.ComputeWeChatChatCaptureHeight(height));
    }
}
