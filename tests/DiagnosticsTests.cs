/*
 * Runs the host with diagnostic settings switched on and checks that each diagnostic prints its
 * log lines only when its setting is set. The first run writes the config file before the host
 * starts, so that settings read at startup take effect. The second run switches its settings live
 * with the config command, and the third runs the shell-pool self-test. Every check reads the
 * host's text output, split at level loads or at echoed commands to tell which phase printed what.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace BuckshotRoulette.Tests;

/// <summary>J20: the diagnostics, each switched on by its own setting.</summary>
public class DiagnosticsTests
{
    /// <summary>
    /// Counts literal, non-overlapping occurrences. Regex.Escape makes parentheses, dots and other
    /// regex characters in the part match themselves.
    /// </summary>
    static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

    [Fact]
    public void EachDiagnosticDoesItsPartByItsSetting()
    {
        // Read at the start: the dumps once a session, the debug spawn of valuables with their inspection, the automatic run.
        var root = HostRun.NewRoot();
        Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
        // Written before HostRun.Script starts the host, because this part of the test covers the
        // settings read at the start.
        File.WriteAllText(Path.Combine(root, "BepInEx", "config", "local.buckshotroulette.cfg"),
            "[Diagnostics]\nDiagnosticsEnabled = true\nSpawnValuablesOnLevelStart = true\nAutoStartSingleplayer = true\nAutoStartLevel = 1\n");
        var output = HostRun.Script("wait 2\nwait 2\nload menu\nwait 1\nload level\nspawn \"Enemy - Dealer\" 0 0 30\nwait 4\nquit\n", root);
        Assert.Equal(1, Count(output, "AutoStart: одиночный забег, loadLevel=1"));
        Assert.Contains("[host] loaded Level - Archive", output);
        foreach (var dump in new[] { "шаблон Animal =====", "дамп =====", "префабы =====", "предметы =====", "Дробовик: ванильные меши:" })
        {
            Assert.Equal(1, Count(output, dump));
        }

        // Element 0 is the text before the first level load, and each later element follows one
        // load. So levels[2] and levels[4] hold what came after the second and the fourth loads.
        var levels = output.Split("[host] loaded Level - ");
        Assert.Equal(4, Count(levels[2], "DebugSpawn: Valuable"));
        // Text before the first echoed wait 2 must not inspect a valuable yet, so the inspections
        // come after the spawns, once time has passed.
        Assert.DoesNotContain("осмотр ценности", levels[2].Split("> wait 2")[0]);
        Assert.Equal(4, Count(levels[2], "осмотр ценности"));
        Assert.DoesNotContain("DebugSpawn: Dealer's Shotgun", output);
        foreach (var log in new[] { "DealerVision: состояние=", "DealerHeight: над контроллером", "DealerVisual: скорость=" })
        {
            Assert.Contains(log, levels[4]);
        }

        // Set live: the shop items on the truck floor, the dealer far away, the mass kit before the player, the stun test.
        output = HostRun.Script(
            "config SpawnItemsOnLevelStart true\nconfig SpawnDealerOnLevelStart true\nconfig SpawnMassKitOnLevelStart true\nconfig DealerStunTest true\n" +
            "load level\nwait 19\nshow \"Valuable Globe\"\nwait 2\nquit\n");
        // Group 1 captures the Y coordinate of each truck-floor spawn. Five items are expected,
        // each resting between 0.05 and 0.3.
        var items = Regex.Matches(output, @"DebugSpawn: .+ -> в фургоне \([-\d.]+, ([-\d.]+), [-\d.]+\)");
        Assert.Equal(5, items.Count);
        // InvariantCulture makes the dot decimal parse the same under any machine locale.
        Assert.All(items, m => Assert.InRange(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), 0.05f, 0.3f));
        var dealer = Regex.Match(output, @"DebugSpawn: дилер -> 1 шт\. у \(([-\d.]+), [-\d.]+, ([-\d.]+)\)");
        Assert.True(dealer.Success);
        var (x, z) = (float.Parse(dealer.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(dealer.Groups[2].Value, CultureInfo.InvariantCulture));
        // The squared XZ distance from the point (0, -1.5) must exceed 55 squared. For example, x
        // = 56 and z = -1.5 gives 3136, which is more than 3025.
        Assert.True(x * x + (z + 1.5f) * (z + 1.5f) > 55 * 55);
        Assert.Contains("Дилер появился: (" + dealer.Groups[1].Value + ", 0.25, " + dealer.Groups[2].Value + ")", output);
        Assert.Contains("Массы ценностей", output);
        Assert.Contains("DebugSpawn: Valuable Arctic Keycard (масса 0.50) -> лежит", output);
        Assert.Contains("DebugSpawn: Valuable Globe (масса 2.00) -> лежит", output);
        Assert.Contains("Valuable Globe(Clone): active, position (0.65, 0.65, 1.00)", output);
        // No stun log appears before the first echoed wait 2, so the stun comes only after time
        // has passed.
        Assert.DoesNotContain("DebugStun", output.Split("> wait 2")[0]);
        Assert.Contains("DebugStun: оглушаю дилера на 5 с", output);
        // This run leaves DiagnosticsEnabled unset, so none of the "=====" dump headers may
        // appear.
        Assert.DoesNotContain("=====", output);

        // The shell pool's self-test: out of a level every shot is live, in a level it shoots the dealer.
        output = HostRun.Script("config ShellPoolSelfTest true\nload shop\nwait 12\nload level\nspawn \"Enemy - Dealer\" 0 0 20\nwait 25\nquit\n");
        // Everything before the level load is the shop phase, which is out of a round.
        var shop = output.Split("> load level")[0];
        // Out of a level there are exactly three live-shot logs and no pool log.
        Assert.Equal(3, Count(shop, "Дробовик: БОЕВОЙ"));
        Assert.DoesNotContain("Пул:", shop);
        Assert.Contains("PoolSelfTest: вне раунда — готово", shop);
        Assert.Contains("PoolSelfTest: лазер, луч #3", output);
        Assert.Contains("Игрок попал по дилеру", output);
        Assert.Contains("PoolSelfTest: на уровне — готово", output);
    }
}
