/*
 * Starts the host to check four things. Every enemy, item and valuable registers and the version
 * line prints with no error logs. One part that fails to build is logged while the others still
 * register. The config file lists every Settings field with its description, type and default. An
 * edited value is read again at the next start.
 */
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
            "Враг зарегистрирован: Enemy - Dealer", "Предмет зарегистрирован: Item Gun Buckshot", "Предмет зарегистрирован: Item Ultrasonic Jammer",
            "Ценность зарегистрирована: Valuable Beer Can (500..1000)", "Ценность зарегистрирована: Valuable Burner Phone",
            "Ценность зарегистрирована: Valuable Cigarette Pack", "Ценность зарегистрирована: Valuable Expired Medicine",
            "Предмет зарегистрирован: Item Hacksaw", "Предмет зарегистрирован: Item Handcuffs", "Предмет зарегистрирован: Item Adrenaline",
            "BuckshotRoulette 0.1.3 загружен",
        })
        {
            Assert.Contains(line, output);
        }

        // Any log at Error level fails the test.
        Assert.DoesNotContain("[Error", output);
    }

    [Fact]
    public void AFailingPartIsLoggedAndTheRestStillRegisters()
    {
        // ScriptWithout runs the host with hacksaw.json withheld, so building the hacksaw fails.
        var output = HostRun.ScriptWithout("hacksaw.json", "quit\n");
        Assert.Contains("[Error  :BuckshotRoulette] Не удалось собрать ножовку", output);
        Assert.DoesNotContain("Предмет зарегистрирован: Item Hacksaw", output);
        Assert.Contains("Предмет зарегистрирован: Item Handcuffs", output);
        Assert.Contains("BuckshotRoulette 0.1.3 загружен", output);
    }

    [Fact]
    public void EditedSettingIsReadAtTheNextStart()
    {
        var root = HostRun.NewRoot();
        HostRun.Script("quit\n", root);
        var config = Path.Combine(root, "BepInEx", "config", "local.buckshotroulette.cfg");
        var text = File.ReadAllText(config);
        // Every public field of Settings must appear as a config entry, preceded by its
        // description, type and default lines.
        foreach (var setting in typeof(Core.Settings).GetFields())
        {
            Assert.Matches($"## .+\n# Setting type: .+\n# Default value: .+\n{setting.Name} = ", text);
        }

        Assert.Contains("MagazineMax = 8", text);
        Assert.Contains("# Default value: 100", text);
        // Setting both the minimum and the maximum to 3 forces a three-shell magazine, which the
        // L/B regex below then matches.
        File.WriteAllText(config, text.Replace("MagazineMin = 2", "MagazineMin = 3").Replace("MagazineMax = 8", "MagazineMax = 3"));
        var output = HostRun.Script("load level\nspawn \"Item Gun Buckshot\"\ngrab \"Item Gun Buckshot\"\npress use\n", root);
        Assert.Matches(@"Пул: новый — [LB]{3} \(", output);
    }
}
