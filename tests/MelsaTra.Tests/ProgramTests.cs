/*
 * Tests how Program recognises and parses its command-line modes for capturing or restoring the
 * foreground window and for inspecting UI Automation at a point.
 */
namespace MelsaTra.Tests;

public class ProgramTests
{
    [Fact]
    public void ForegroundWindowCapturesAndFocusWindowRestoresTheGivenHandle()
    {
        // The flag matches in any letter case, and a capture carries IntPtr.Zero because it takes
        // no handle.
        Assert.True(Program.TryParseForegroundWindowCommand(["--Foreground-Window"], out var capture));
        Assert.Equal(new ForegroundWindowCommand(ForegroundWindowCommandKind.Capture, IntPtr.Zero), capture);
        // The handle is read as a decimal integer and becomes the IntPtr of the restore command.
        Assert.True(Program.TryParseForegroundWindowCommand(["--focus-window", "131844"], out var restore));
        Assert.Equal(new ForegroundWindowCommand(ForegroundWindowCommandKind.Restore, new IntPtr(131844)), restore);
    }

    // Still requests, so Main answers them with exit code 2 instead of starting the overlay.
    [Theory]
    [InlineData("--foreground-window", "1")]
    [InlineData("--focus-window", "0")]
    [InlineData("--focus-window", "0x20304")]
    [InlineData("--focus-window", "12", "13")]
    public void MalformedWindowCommandIsARequestThatDoesNotParse(params string[] args)
    {
        // Each row names a window flag but gives an extra argument, a zero handle or a hexadecimal
        // handle, so it is recognised yet does not parse.
        Assert.True(Program.IsForegroundWindowCommandRequest(args));
        Assert.False(Program.TryParseForegroundWindowCommand(args, out _));
    }

    [Theory]
    [InlineData]
    [InlineData("--inspect-uia", "1", "2")]
    public void OtherArgumentsAreNoWindowCommand(params string[] args)
    {
        // An empty argument list and the UIA inspection flag are not window commands.
        Assert.False(Program.IsForegroundWindowCommandRequest(args));
    }

    [Fact]
    public void InspectUiaTakesTwoIntegerCoordinates()
    {
        // The flag matches in any letter case, and negative coordinates are accepted.
        Assert.True(Program.TryParseUiaInspectionArgs(["--INSPECT-UIA", "-40", "900"], out var x, out var y));
        Assert.Equal((-40, 900), (x, y));
    }

    [Theory]
    [InlineData("--inspect-uia", "10")]
    [InlineData("--inspect-uia", "10", "y")]
    [InlineData("--inspect", "10", "20")]
    public void MalformedInspectUiaArgumentsAreRefused(params string[] args)
    {
        // A missing or non-integer y and an unknown flag name are all refused.
        Assert.False(Program.TryParseUiaInspectionArgs(args, out _, out _));
    }
}
