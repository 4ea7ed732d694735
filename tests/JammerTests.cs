using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace BuckshotRoulette.Tests;

/// <summary>J16: the ultrasonic jammer's pulses, its three charges and what it refuses.</summary>
public class JammerTests
{
    const string Start = "load level\nspawn \"Item Ultrasonic Jammer\" 0 1 -1\ngrab \"Item Ultrasonic Jammer\"\n";

    /// <summary>What the host printed for the nth run of a command, echo line included.</summary>
    static string Block(string output, string command, int nth = 1) =>
        Regex.Split(output, "\n(?=> )").Where(b => b.Split('\n')[0] == "> " + command).ElementAt(nth - 1);

    /// <summary>The horizontal distance between two printed points "(x, y, z)".</summary>
    static float Flat(string a, string b)
    {
        var p = a.Trim('(', ')').Split(", ").Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        var q = b.Trim('(', ')').Split(", ").Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        return MathF.Sqrt((p[0] - q[0]) * (p[0] - q[0]) + (p[2] - q[2]) * (p[2] - q[2]));
    }

    [Fact]
    public void PulseSendsTheNearRobeHalfAgainAwayAndSpendsOneCharge()
    {
        var output = HostRun.Script(Start + "spawn Robe 0 0 3.5\nspawn Robe 0 0 19.5\nwait 1.1\npress grab\nwait 0.5\npress grab\n"
            + "show Controller\nshow Charge_2\nshow Charge_3\nwait 1\nshow Controller\n", null, "--seed", "1");

        Assert.Contains("Глушилка: отступают 1, осталось 2/3 зарядов", output);
        var pulse = Regex.Match(output, @"\[sound\] BuckshotRoulette Repeller Pulse at (\([^)]*\))").Groups[1].Value;
        // Only the near robe retreats: from about 4 m of the pulse to half as far again.
        var retreat = Regex.Matches(output, @"Глушилка: Controller, уход (\([^)]*\)) -> (\([^)]*\))");
        var (from, to) = (retreat.Single().Groups[1].Value, retreat.Single().Groups[2].Value);
        Assert.InRange(Flat(from, pulse), 3.5f, 4.5f);
        Assert.InRange(Flat(to, pulse), 1.5f * Flat(from, pulse) - 0.1f, 1.5f * Flat(from, pulse) + 0.1f);
        // The second press came within 1.5 s: no second pulse.
        Assert.Single(Regex.Matches(output, "Repeller Pulse"));
        var arrived = Regex.Match(Block(output, "show Controller"), @"Controller: active, position (\([^)]*\))").Groups[1].Value;
        Assert.True(Flat(arrived, to) < 0.5f, arrived);
        Assert.Contains("sharedMaterial=jammer charge (Material", Block(output, "show Charge_2"));
        Assert.Contains("sharedMaterial=Jammer Empty Charge (Material", Block(output, "show Charge_3"));
        // Arrived, the robe roams on by itself again.
        Assert.Contains("currentState=Roam,", Block(output, "show Controller", 2));
    }

    [Fact]
    public void ChargesOutlastALevelIgnoreChargersAndTheLastOneRemovesTheJammer()
    {
        var output = HostRun.Script("load level\nspawn \"Item Gun Shotgun\" 1 1 -1\ngrab \"Item Gun Shotgun\"\npress use\n"
            + "spawn \"Item Ultrasonic Jammer\" 0 1 -1\ngrab \"Item Ultrasonic Jammer\"\npress grab\nload level\nshow Charge_2\nshow Charge_3\n"
            + "charge \"Item Ultrasonic Jammer\"\nwait 2\ncharge \"Item Ultrasonic Jammer\" from \"Item Gun Shotgun\"\n"
            + "charge \"Item Gun Shotgun\" from \"Item Ultrasonic Jammer\"\ngrab \"Item Ultrasonic Jammer\"\npress grab\nwait 1.6\npress grab\n"
            + "wait 0.9\nshow held\nwait 0.2\nshow held\nload level\n", null, "--seed", "1");

        Assert.Contains("in the truck: Item Ultrasonic Jammer(Clone)", Block(output, "load level", 2));
        Assert.Contains("sharedMaterial=jammer charge (Material", Block(output, "show Charge_2"));
        Assert.Contains("sharedMaterial=Jammer Empty Charge (Material", Block(output, "show Charge_3"));
        Assert.Contains("charger: Item Ultrasonic Jammer(Clone) done at 67% (2/3 bars)", output);
        Assert.Contains("Item Gun Shotgun(Clone) gave 0% to Item Ultrasonic Jammer(Clone): now 67%", output);
        Assert.Contains("Item Ultrasonic Jammer(Clone) gave 0% to Item Gun Shotgun(Clone): now 75%", output);
        Assert.Contains("осталось 1/3 зарядов", output);
        Assert.Contains("осталось 0/3 зарядов", output);
        // Spent, it is removed a second later and the next level holds no jammer.
        Assert.Contains("[host] Item Ultrasonic Jammer(Clone): active", Block(output, "show held"));
        Assert.Contains("error: no object held", Block(output, "show held", 2));
        Assert.DoesNotContain("Jammer", Block(output, "load level", 3));
    }
}
