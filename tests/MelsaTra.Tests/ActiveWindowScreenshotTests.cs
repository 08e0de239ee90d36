namespace MelsaTra.Tests;

public class ActiveWindowScreenshotTests
{
    [Fact]
    public void WindowIdIsTheObservationsWindowRefForTheSameWindow()
    {
        var bounds = new WindowsObservationBounds(-8, 12, 1280, 720);
        var observation = WindowsWorkspaceObservationAdapter.BuildS0ActiveWindow(
            true, "req-1", "Slack.exe", 4242, 0x1A2B, "General", "hello", "uia", bounds, DateTimeOffset.UnixEpoch, null);
        var screenshot = WindowsActiveWindowScreenshot.FromPng(
            [1, 2, 3], 1280, 720, 1.5, "Slack.exe", 4242, 0x1A2B, bounds, "General", DateTimeOffset.UnixEpoch);

        var scope = Assert.IsType<Dictionary<string, object?>>(observation!["scope"]);
        Assert.Equal(scope["windowRef"], screenshot.WindowId);
        Assert.Equal(new WindowsObservationBounds(-8 / 1.5, 8, 1280 / 1.5, 480), screenshot.LogicalBounds);
    }
}
