using BooomKeys.Windows;
using Xunit;

public class KeyMapTests
{
    [Fact]
    public void Names_keys_as_pack_configs_list_them()
    {
        Assert.Equal("a", KeyMap.FromVirtualKey(0x41, 0, false));
        Assert.Equal("7", KeyMap.FromVirtualKey(0x37, 0, false));
        Assert.Equal("f12", KeyMap.FromVirtualKey(0x7B, 0, false));
        Assert.Equal("enter", KeyMap.FromVirtualKey(0x0D, 0, false));
        Assert.Equal("numpadEnter", KeyMap.FromVirtualKey(0x0D, 0, true));
        Assert.Equal("default", KeyMap.FromVirtualKey(0x7C, 0, false));
    }
}
