/*
 * Checks the handcuffs through scripted host runs, and uses reflection to test the private static
 * name rules by which CuffedEnemy finds hand, arm and side bones. The runs cuff a robe and check
 * its pose, sound and visual, and that the used pair leaves the hand. They also check that a
 * cuffed enemy does not hurt the player while a free one does, that cuffs are kept when the enemy
 * has no hands, is too far or is already cuffed, and that in multiplayer the cuff goes to every
 * player. Block cuts the output per command.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using BuckshotRoulette.Items;
using Xunit;

namespace BuckshotRoulette.Tests;

/// <summary>J15: handcuffs on an enemy with hands, and the bone-name rules CuffedEnemy finds hands by.</summary>
public class HandcuffsTests
{
    /// <summary>
    /// Common opening for the runs: a level, and a pair of handcuffs spawned just behind the origin
    /// and held by the player.
    /// </summary>
    const string Start = "load level\nspawn \"Item Handcuffs\" 0 1 -1\ngrab \"Item Handcuffs\"\n";

    /// <summary>What the host printed for the nth run of a command, echo line included.</summary>
    static string Block(string output, string command, int nth = 1) =>
        Regex.Split(output, "\n(?=> )").Where(b => b.Split('\n')[0] == "> " + command).ElementAt(nth - 1);

    /// <summary>
    /// Returns the parenthesised position from the LeftHand line, or an empty string when that line
    /// is absent.
    /// </summary>
    static string HandPosition(string shown) => Regex.Match(shown, @"LeftHand: active, position (\([^)]*\))").Groups[1].Value;

    [Fact]
    public void CuffedRobeIsPosedAndHurtsNoOneWhileAFreeOneDoes()
    {
        // Seed 1 makes the run repeatable. The second robe, spawned after the cuffed one has been
        // watched for over ten seconds, is free to attack.
        var output = HostRun.Script(Start + "spawn Robe 0 0 0\nwait 0.1\nlook \"Enemy - Robe(Clone)\"\nshow LeftHand\npress interact\n"
            + "wait 0.1\nshow LeftHand\nshow \"Handcuffs Visual\"\nshow held\nwait 0.15\nshow held\nwait 1\nshow Controller\nwait 9\nshow player\n"
            + "spawn Robe 0 0 0\nwait 3\nshow player\n", null, "--seed", "1");

        Assert.Contains("[sound] BuckshotRoulette Handcuff Snap at (0.00, 1.30, 0.00)", output);
        Assert.Contains("Наручники: обезоружен Controller до конца забега", output);
        var before = HandPosition(Block(output, "show LeftHand"));
        var after = HandPosition(Block(output, "show LeftHand", 2));
        Assert.NotEqual(before, after);
        // The robe faces the player (-z): behind its back is +z of its centre at z = 0.
        Assert.True(float.Parse(after.Trim('(', ')').Split(", ")[2], System.Globalization.CultureInfo.InvariantCulture) > 0.2f, after);
        var visual = Block(output, "show \"Handcuffs Visual\"");
        Assert.Contains("Handcuffs Visual: active, position (0.00, ", visual);
        Assert.Contains("sharedMesh=handcuffs (Mesh)", visual);
        Assert.Contains("[host] Item Handcuffs(Clone): active", Block(output, "show held"));
        // 0.15 s later nothing is held, because the used pair is gone.
        Assert.Contains("error: no object held", Block(output, "show held", 2));
        // The cuffed robe went for the player; its attack was turned to roaming.
        var cuffed = Block(output, "show Controller");
        Assert.Contains("currentState=Roam, targetPlayer=Player (PlayerAvatar)", cuffed);
        Assert.Contains("TriggerAttack: Enemy=Controller (Enemy), Attack=False", cuffed);
        Assert.Contains("PlayerHealth: health=100,", Block(output, "show player"));
        // The free robe brings the player's health below 100.
        Assert.DoesNotContain("PlayerHealth: health=100,", Block(output, "show player", 2));
    }

    [Fact]
    public void HandcuffsAreKeptForAHandlessAFarAndACuffedEnemy()
    {
        var output = HostRun.Script(Start + "spawn Animal 0 0 0\nlook \"Enemy - Animal(Clone)\"\npress interact\n"
            + "move 10 0.05 -1.5\nspawn Robe 10 0 1.5\nlook \"Enemy - Robe(Clone)\"\npress interact\nshow held\n"
            + "move 10 0.05 -0.3\nlook \"Enemy - Robe(Clone)\"\npress interact\nwait 0.3\n"
            + "spawn \"Item Handcuffs\" 10 1 0\ngrab \"Item Handcuffs\"\nlook \"Enemy - Robe(Clone)\"\npress interact\nwait 0.5\nshow held\n", null, "--seed", "1");

        // The robe 3.1 m away is out of reach, so the press is refused with the distance.
        Assert.Contains("3.1 m away", output);
        // Exactly one cuff is applied in the whole run: the animal has no hands, the far robe is
        // out of reach, and the second pair meets a robe that is already cuffed.
        Assert.Single(Regex.Matches(output, "обезоружен"));
        Assert.Single(Regex.Matches(output, "Handcuff Snap"));
        // Only the robe within reach was cuffed: the held pair is still there before it and after it.
        Assert.Contains("[host] Item Handcuffs(Clone): active", Block(output, "show held"));
        Assert.Contains("[host] Item Handcuffs(Clone): active", Block(output, "show held", 2));
    }

    [Fact]
    public void InMultiplayerTheCuffGoesToEveryPlayer()
    {
        var output = HostRun.Script("multiplayer 2\n" + Start + "spawn Robe 0 0 0\nlook \"Enemy - Robe(Clone)\"\npress interact\nwait 0.5\n");

        Assert.Contains("[rpc] ApplyCuffRPC → AllBufferedViaServer", output);
        Assert.Contains("[rpc] CuffSoundRPC → All: (0.00, 1.30, 0.00)", output);
        Assert.Contains("[sound] BuckshotRoulette Handcuff Snap", output);
        Assert.Contains("обезоружен Controller", output);
        Assert.Contains("[rpc] DestroyPhysGrabObjectRPC → All", output);
    }

    /// <summary>
    /// Invokes a private static bool method of CuffedEnemy by name. The null-forgiving operators
    /// let a missing method throw and fail the test instead of returning a default.
    /// </summary>
    static bool Name(string check, string name) =>
        (bool)typeof(CuffedEnemy).GetMethod(check, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [name])!;

    static bool Side(string name, string side) =>
        (bool)typeof(CuffedEnemy).GetMethod("HasSide", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [name, side])!;

    [Fact]
    public void HandNamesCountWristsButNotCoversOrFingers()
    {
        foreach (var hand in new[] { "LeftHand", "hand_front", "Wrist.R", "Hand-L" })
        {
            Assert.True(Name("IsWristName", hand), hand);
            Assert.True(Name("IsHandName", hand), hand);
        }

        // Covers, fingers, thumbs, the empty string and null are never taken for wrists.
        foreach (var part in new[] { "hand_cover_l", "LeftHandThumb1", "Finger_Hand", "", null })
        {
            Assert.False(Name("IsWristName", part), part);
        }

        // A rig with arms counts as having hands even before its wrists are told apart.
        Assert.True(Name("IsHandName", "Upper_Arm.L"));
        Assert.True(Name("IsHandName", "arm_right"));
        // Spine and null count as neither hand nor arm.
        Assert.False(Name("IsHandName", "Spine"));
        Assert.False(Name("IsHandName", null));
    }

    [Fact]
    public void ForearmsAreNeverTakenForUpperArms()
    {
        // Each forearm name counts only as a forearm and each upper-arm name only as an upper arm,
        // so the two sets do not overlap.
        foreach (var forearm in new[] { "LeftLowerArm", "Forearm.L", "elbow_r" })
        {
            Assert.True(Name("IsForearmName", forearm), forearm);
            Assert.False(Name("IsUpperArmName", forearm), forearm);
        }

        foreach (var upper in new[] { "LeftUpperArm", "Shoulder.R", "Arm_L" })
        {
            Assert.True(Name("IsUpperArmName", upper), upper);
            Assert.False(Name("IsForearmName", upper), upper);
        }
    }

    [Fact]
    public void SidesAreReadFromWordsAndSuffixes()
    {
        // Sides are read from whole words such as Left, rear and front, or from a single-letter L
        // or R suffix after a separator.
        Assert.True(Side("LeftHand", "left"));
        Assert.True(Side("Hand_L", "left"));
        Assert.True(Side("wrist.r", "right"));
        Assert.True(Side("hand_rear", "rear"));
        Assert.True(Side("hand_front", "front"));
        Assert.False(Side("Hand_L", "right"));
        Assert.False(Side("hand_rear", "right"));
        Assert.False(Side("RightHand", "left"));
        Assert.False(Side("Hand_R", "front"));
    }
}
