namespace MelsaTra.Tests;

public class HotkeyTests
{
    [Theory]
    [InlineData(0xa5u, 0u, 0u, "rightOption")]
    [InlineData(0x10u, 0x36u, 0u, "rightShift")]
    [InlineData(0x10u, 0x2au, 1u, "leftShift")]
    [InlineData(0x11u, 0x1du, 0u, "leftControl")]
    [InlineData(0x11u, 0x1du, 1u, "rightControl")]
    [InlineData(0x12u, 0x38u, 0u, "leftOption")]
    [InlineData(0x12u, 0x38u, 1u, "rightOption")]
    [InlineData(0x12u, 0u, 1u, "key:win-12")]
    [InlineData(0x41u, 0x1eu, 0u, "key:win-41")]
    public void NamesKeysBySideAndUnnamedOnesByTheirCode(uint vk, uint scanCode, uint flags, string name) =>
        Assert.Equal(name, Hotkey.FromKeyboardEvent(new KbdLlHookStruct { vkCode = vk, scanCode = scanCode, flags = flags }));

    // Keys another program injects (0x10), also from a lower integrity level (0x02), never
    // trigger the helper unless synthetic input is switched on; a typed extended key (0x01) does.
    [Fact]
    public void InjectedKeysAreIgnoredUnlessSyntheticInputIsAllowed()
    {
        Assert.True(OverlayHelper.ShouldIgnoreInjectedKeyboardEvent(0x10, false));
        Assert.True(OverlayHelper.ShouldIgnoreInjectedKeyboardEvent(0x02, false));
        Assert.False(OverlayHelper.ShouldIgnoreInjectedKeyboardEvent(0x10, true));
        Assert.False(OverlayHelper.ShouldIgnoreInjectedKeyboardEvent(0x01, false));
    }
}
