namespace MelsaTra.Tests;

public class HotkeyTests
{
    [Theory]
    [InlineData(0xa5u, 0u, 0u, "rightOption")]
    [InlineData(0x5bu, 0u, 0u, "leftCommand")]
    [InlineData(0xa1u, 0u, 0u, "rightShift")]
    [InlineData(0x10u, 0x36u, 0u, "rightShift")]
    [InlineData(0x10u, 0x2au, 1u, "leftShift")]
    [InlineData(0x11u, 0x1du, 0u, "leftControl")]
    [InlineData(0x11u, 0x1du, 1u, "rightControl")]
    [InlineData(0x12u, 0x38u, 0u, "leftOption")]
    [InlineData(0x12u, 0x38u, 1u, "rightOption")]
    [InlineData(0x12u, 0u, 1u, "key:win-12")]
    [InlineData(0x41u, 0x1eu, 0u, "key:win-41")]
    [InlineData(0x0du, 0x1cu, 0u, "key:win-0D")]
    public void NamesKeysBySideAndUnnamedOnesByTheirCode(uint vk, uint scanCode, uint flags, string name) =>
        Assert.Equal(name, Hotkey.FromKeyboardEvent(new KbdLlHookStruct { vkCode = vk, scanCode = scanCode, flags = flags }));

    [Fact]
    public void ForwardedHotkeySwallowsOneKeyUpPerRememberedKeyDown()
    {
        var gate = new ForwardedHotkeyGate();
        Assert.False(gate.TryConsume("rightOption"));
        gate.Remember("rightOption");
        gate.Remember("rightOption");
        Assert.False(gate.TryConsume("RightOption"));
        Assert.True(gate.TryConsume("rightOption"));
        Assert.False(gate.TryConsume("rightOption"));
        gate.Remember("leftCommand");
        gate.Clear();
        Assert.False(gate.TryConsume("leftCommand"));
    }
}
