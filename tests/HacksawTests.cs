/*
 * Drives scripted host sessions with the hacksaw and checks the host's printed answers. It checks
 * that the hacksaw outlines a target when aimed at it, saws once after a delay and is then used
 * up. It also checks that the hacksaw refuses harmless items, walls and items already sawn, and
 * that a sawn weapon doubles its next hit once and then reverts. ShotgunTests.Answers splits the
 * output per command, and fixed seeds make the hits that depend on the drawn shell repeatable.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace BuckshotRoulette.Tests;

/// <summary>J12 and J13: the hacksaw, and the sawed-off weapon's one doubled hit.</summary>
public class HacksawTests
{
    /// <summary>
    /// Path to the spawned shotgun's mesh child, quoted because it contains spaces, for use in show
    /// and look commands.
    /// </summary>
    const string Gun = "\"Item Gun Buckshot/Buckshot Model/gun\"";

    /// <summary>
    /// Returns the first answer that starts with the command. First throws when none does, which
    /// fails the test.
    /// </summary>
    static string Answer(string output, string command) => ShotgunTests.Answers(output).First(a => a.StartsWith(command));

    [Fact]
    public void HacksawOutlinesTheShotgunAndSawsItOnceThenIsGone()
    {
        var output = HostRun.Script($"""
            multiplayer 2
            load level
            spawn "Dealer's Shotgun" 0 1 1
            spawn "Item Hacksaw" 2 1 1
            grab "Item Hacksaw"
            look "Item Gun Buckshot"
            show {Gun}
            look 0 1 -10
            show {Gun}
            look "Item Gun Buckshot"
            press interact
            wait 1.5
            show {Gun}
            wait 0.2
            show "Item Hacksaw"
            load level
            """);
        // The show answers come in script order: aimed at the gun, looking away, after the saw,
        // and then the hacksaw itself.
        var shows = ShotgunTests.Answers(output).Where(a => a.StartsWith("show")).ToArray();
        Assert.Contains("children: forend, Hacksaw Outline", shows[0]);
        Assert.DoesNotContain("Hacksaw Outline", shows[1]);
        // The press sends the saw RPC to all players and plays the hacksaw sound at once, although
        // the cut finishes later.
        var saw = Answer(output, "press interact");
        Assert.Contains("[rpc] SawRPC → All", saw);
        Assert.Contains("[sound] BuckshotRoulette Hacksaw", saw);
        // After 1.5 s the cut has not finished, and the next 0.2 s wait prints the finish. So the
        // saw completes between 1.5 s and 1.7 s after the press.
        Assert.DoesNotContain("пропилен", Answer(output, "wait 1.5"));
        Assert.Contains("Hacksaw Sparks", shows[2]);
        Assert.Contains("Ножовка: пропилен Item Gun Buckshot", Answer(output, "wait 0.2"));
        Assert.DoesNotContain("Item Hacksaw(Clone)", shows[3]);
        // Its stats entry is gone: the next level brings back the shotgun only.
        var next = Answer(output, "load level\n[host] in the truck");
        Assert.Contains("in the truck: Item Gun Buckshot", next);
        Assert.DoesNotContain("Item Hacksaw", next);
    }

    [Fact]
    public void HacksawLeavesHarmlessItemsWallsAndSawedItemsAlone()
    {
        var output = HostRun.Script("""
            load level
            spawn "Item Health Pack Small" -1 1 1
            spawn "Item Melee Sword" 1 1 1
            spawn "Item Hacksaw" 2 1 1
            spawn "Item Hacksaw" 3 1 1
            grab "Item Hacksaw"
            look "Item Health Pack Small"
            press interact
            look 0 0 0
            press interact
            look "Item Melee Sword"
            press interact
            wait 2
            grab "Item Hacksaw"
            look "Item Melee Sword"
            press interact
            wait 2
            show "Item Hacksaw"
            """);
        var presses = ShotgunTests.Answers(output).Where(a => a.StartsWith("press interact")).ToArray();
        // Aiming at a health pack or at a wall prints nothing beyond the echoed press.
        Assert.Equal("press interact\n[host] press interact", presses[0].TrimEnd());
        Assert.Equal("press interact\n[host] press interact", presses[1].TrimEnd());
        Assert.Contains("Ножовка: пилит Item Melee Sword", presses[2]);
        // The second hacksaw, used on the already sawn sword, logs that it is not spent and stays
        // active afterwards.
        Assert.Contains("Ножовка: Item Melee Sword(Clone) уже пропилен, ножовка не тратится", presses[3]);
        Assert.Contains("Item Hacksaw(Clone): active", Answer(output, "show \"Item Hacksaw\""));
    }

    [Fact]
    public void SawedShotgunShowsItsCutAndItsNextPullSpendsTheCharge()
    {
        var output = HostRun.Script($"""
            config MagazineMin 2
            config MagazineMax 2
            load level
            spawn "Dealer's Shotgun" 0 1 1
            spawn "Item Hacksaw" 2 1 1
            spawn Animal 0 0 4
            show "Item Gun Buckshot/Muzzle"
            grab "Item Hacksaw"
            look "Item Gun Buckshot"
            press interact
            wait 2
            show {Gun}
            show "Sawed Barrel Tip"
            show "Item Gun Buckshot/Muzzle"
            grab "Item Gun Buckshot"
            look "Enemy - Animal/Enable/Controller"
            press use
            wait 1.1
            show "Enemy - Animal/Enable/Controller"
            show {Gun}
            wait 7
            show "Sawed Barrel Tip"
            """, null, "--seed", "3");
        var shows = ShotgunTests.Answers(output).Where(a => a.StartsWith("show")).ToArray();
        Assert.Contains("sharedMesh=dealer gun Sawed (Mesh)", shows[1]);
        Assert.Contains("Sawed Barrel Tip: active", shows[2]);
        var before = Regex.Match(shows[0], @"position \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)");
        var after = Regex.Match(shows[3], @"position \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)");
        // The muzzle's Z coordinate must drop by more than 0.1 after sawing. For example, 0.90
        // before needs less than 0.80 after. On failure the message shows the answer given after
        // the cut.
        Assert.True(float.Parse(after.Groups[3].Value, CultureInfo.InvariantCulture) < float.Parse(before.Groups[3].Value, CultureInfo.InvariantCulture) - 0.1f, shows[3]);

        var pull = Answer(output, "press use");
        // The charge is spent exactly once, whether the drawn shell was live or blank.
        Assert.Single(Regex.Matches(output, "усиление Item Gun Buckshot\\(Clone\\) потрачено"));
        // Damage is measured from 80 health, read from the animal's controller after the shot.
        var hurt = 80 - ShotgunTests.Health(shows[4]);
        // The branch depends on whether the pool's new magazine starts with a live shell, so the
        // test accepts both outcomes.
        if (Regex.IsMatch(output, "Пул: новый — L"))
        {
            Assert.Contains("Ножовка: выстрел Item Gun Buckshot(Clone) с двойным уроном", pull);
            // A live sawn shot must hurt by a positive multiple of 34, for example 34 or 68.
            Assert.True(hurt > 0 && hurt % 34 == 0, $"hurt by {hurt}");
        }
        else
        {
            Assert.DoesNotContain("с двойным уроном", pull);
            Assert.Equal(0, hurt);
        }

        // Seven seconds later the mesh is the uncut one again and the barrel tip is gone.
        Assert.Contains("sharedMesh=dealer gun (Mesh)", shows[5]);
        Assert.Contains("no object Sawed Barrel Tip", shows[6]);
    }

    [Fact]
    public void SawedSwordAndVanillaShotgunDoubleTheirNextHitOnce()
    {
        var output = HostRun.Script("""
            load level
            spawn "Item Melee Sword" 0 1 1
            spawn "Item Gun Shotgun" 1 1 1
            spawn "Item Hacksaw" 2 1 1
            spawn "Item Hacksaw" 3 1 1
            grab "Item Hacksaw"
            look "Item Melee Sword"
            press interact
            wait 2
            grab "Item Hacksaw"
            look "Item Gun Shotgun"
            press interact
            wait 2
            show "Item Gun Shotgun/Mesh"
            spawn Animal 0 0 0
            grab "Item Melee Sword"
            press use
            wait 1
            spawn Animal 0 0 0
            press use
            wait 1
            show "Enemy - Animal#2/Enable/Controller"
            spawn Robe 0 0 4
            grab "Item Gun Shotgun"
            look "Enemy - Robe/Enable/Controller"
            press use
            wait 0.1
            show "Enemy - Robe/Enable/Controller"
            show "Item Gun Shotgun/Mesh"
            """, null, "--seed", "3");
        var shows = ShotgunTests.Answers(output).Where(a => a.StartsWith("show")).ToArray();
        // The sawn shotgun's mesh shows its tint through a property-block colour.
        Assert.Contains("propertyBlock _Color=RGBA(1.000, 0.450, 0.420, 1.000)", shows[0]);
        // Exactly one doubled sword hit is logged, raising the damage from 40 to 80.
        Assert.Single(Regex.Matches(output, "с двойным уроном \\(40 -> 80\\)"));
        // The second animal takes the sword's plain 40.
        Assert.Equal(40, ShotgunTests.Health(shows[1]));
        Assert.Contains("Ножовка: выстрел Item Gun Shotgun(Clone) с двойным уроном", output);
        // Damage is measured from 200 health and must be a positive multiple of 20.
        var hurt = 200 - ShotgunTests.Health(shows[2]);
        Assert.True(hurt > 0 && hurt % 20 == 0, $"hurt by {hurt}");
        // Once the shot spends the charge, the tint property block is removed.
        Assert.DoesNotContain("propertyBlock", shows[3]);
    }
}
