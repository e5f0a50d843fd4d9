using System.Text.Json;

namespace LorbeLia.Windows.Tests;

public class UpdateInfoTests
{
    [Fact]
    public void DefaultElementGivesDisabledInfo()
    {
        var info = LorbeLia.Windows.Update.UpdateInfo.FromJson(default);
        Assert.False(info.Enabled);
    }
}
