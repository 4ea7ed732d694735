using Xunit;

namespace BuckshotRoulette.Tests;

/// <summary>J1 and J2: the plugin loads in the host, and its settings live in the config file.</summary>
public class LoadTests
{
    [Fact]
    public void PluginRegistersEverythingAndLoads()
    {
        var output = HostRun.Script("quit\n");
        foreach (var line in new[]
        {
            "Ценность зарегистрирована: Valuable Beer Can (500..1000)", "Ценность зарегистрирована: Valuable Burner Phone",
            "Ценность зарегистрирована: Valuable Cigarette Pack", "Ценность зарегистрирована: Valuable Expired Medicine",
            "Предмет зарегистрирован: Item Hacksaw", "Предмет зарегистрирован: Item Handcuffs", "Предмет зарегистрирован: Item Adrenaline",
            "BuckshotRoulette 0.1.3 загружен",
        })
        {
            Assert.Contains(line, output);
        }

        Assert.DoesNotContain("[Error", output);
    }

    [Fact]
    public void EditedSettingIsReadAtTheNextStart()
    {
        var root = HostRun.NewRoot();
        HostRun.Script("quit\n", root);
        var config = Path.Combine(root, "BepInEx", "config", "local.buckshotroulette.cfg");
        var text = File.ReadAllText(config);
        Assert.Contains("MagazineMax = 8", text);
        Assert.Contains("# Default value: 100", text);
        File.WriteAllText(config, text.Replace("MagazineMin = 2", "MagazineMin = 3").Replace("MagazineMax = 8", "MagazineMax = 3"));
        var output = HostRun.Script("load level\nspawn \"Item Gun Dealer's Shotgun\"\n", root);
        Assert.Contains("3", output);
    }
}
