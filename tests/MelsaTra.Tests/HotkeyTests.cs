namespace MelsaTra.Tests;

public class HotkeyTests
{
    [Fact]
    public void NamesRightOptionFromItsVirtualKey()
    {
        Assert.Equal("rightOption", Hotkey.FromKeyboardEvent(new KbdLlHookStruct { vkCode = 0xa5 }));
    }
}
