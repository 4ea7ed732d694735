/*
 * Host-driven scenarios for the Dealer's Shotgun: each test passes a command script to
 * HostRun.Script, splits the printed output into one answer per command with Answers, and reads
 * values out of it by regular expression. The first test traces two fixed-size pulls against the
 * magazine order the host printed. The others check when a magazine is drawn, reloaded or skipped,
 * how the shell reveal is laid out and fades, and that malformed ShellPool events are refused.
 * Answer positions are found by counting commands, so reordering a script shifts the indexes the
 * assertions rely on.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace BuckshotRoulette.Tests;

/// <summary>J9–J11: the Dealer's Shotgun, the shared shell magazine and the shell reveal, as a player runs them.</summary>
public class ShotgunTests
{
    /// <summary>
    /// Quoted controller path for the animal enemy, so it can be interpolated into a script as one
    /// argument to look and show.
    /// </summary>
    const string Animal = "\"Enemy - Animal/Enable/Controller\"";

    /// <summary>What the host printed for each command, each starting with the command's own text.</summary>
    internal static string[] Answers(string output) => output.Split("\n> ").Skip(1).ToArray();

    internal static int Health(string answer) => int.Parse(Regex.Match(answer, @"healthCurrent=(\d+)").Groups[1].Value);

    /// <summary>
    /// Shell letters of the first new-magazine line, in firing order: L for live, B for blank.
    /// </summary>
    static string Magazine(string output) => Regex.Match(output, @"Пул: новый — ([LB]+) ").Groups[1].Value;

    [Fact]
    public void DealersShotgunCostsHalfAndFiresTheMagazineInOrder()
    {
        // Seed 3 makes the magazine order repeatable, and setting min and max to 2 fixes its size,
        // so the loop below runs exactly two pulls.
        var output = HostRun.Script($"""
            show "Item Gun Shotgun"
            show "Dealer's Shotgun"
            config MagazineMin 2
            config MagazineMax 2
            load level
            spawn "Dealer's Shotgun" 0 1 1
            spawn Animal 0 0 4
            spawn Robe 8 0 8
            grab "Item Gun Buckshot"
            look {Animal}
            wait 1
            press use
            show "BuckshotRoulette Blank Puff"
            wait 0.05
            show held
            show {Animal}
            show "Enemy - Robe/Enable/Controller"
            wait 1.1
            press use
            show "BuckshotRoulette Blank Puff"
            wait 0.05
            show held
            show {Animal}
            show "Enemy - Robe/Enable/Controller"
            """, null, "--seed", "3");
        var vanilla = Regex.Match(output, @"Item Gun Shotgun Value: valueMin=(\d+), valueMax=(\d+)");
        // Integer division halves each bound, so a vanilla valueMin of 7 must appear as 3.
        Assert.Contains($"Item Gun Buckshot Value: valueMin={int.Parse(vanilla.Groups[1].Value) / 2}, valueMax={int.Parse(vanilla.Groups[2].Value) / 2}", output);
        var pellets = int.Parse(Regex.Match(output, @"ванильный — дробин (\d+)").Groups[1].Value);
        // Every pellet does the same damage, rounded up so the pellets together deal at least 100;
        // with 6 pellets each does ceil(16.67) = 17.
        var pellet = (int)Math.Ceiling(100.0 / pellets);
        Assert.Contains($"наш урон дробины {pellet}", output);

        var order = Magazine(output);
        Assert.Equal(2, order.Length);
        var answers = Answers(output);
        // Indexes of the pulls in the answer list; each pull's puff, held-gun, animal and robe
        // answers follow at offsets +1, +3, +4 and +5, skipping the wait at +2.
        var pulls = answers.Select((a, i) => (a, i)).Where(x => x.a.StartsWith("press use")).Select(x => x.i).ToArray();
        // Starting health the animal is expected to have before the first pull; every live pull is
        // measured against it.
        var health = 80;
        var velocity = 0f;
        for (var k = 0; k < 2; k++)
        {
            var (pull, puff, held, animal, robe) = (answers[pulls[k]], answers[pulls[k] + 1], answers[pulls[k] + 3], answers[pulls[k] + 4], answers[pulls[k] + 5]);
            // The pull's answer reports the rounds left after firing: 1 of 2 after the first pull,
            // 0 of 2 after the second.
            Assert.Contains($"патронов {1 - k} из 2", pull);
            Assert.Contains("batteryBars=2", held);
            // Every pull kicks the held gun back along its barrel.
            var z = float.Parse(Regex.Match(held, @"linearVelocity=\([^,]+, [^,]+, ([^)]+)\)").Groups[1].Value, CultureInfo.InvariantCulture);
            // Each pull must lower the held gun's z velocity by more than 1 from its value after
            // the previous pull, so the kick adds up across both pulls.
            Assert.True(z < velocity - 1f, held);
            velocity = z;
            if (order[k] == 'L')
            {
                Assert.Contains("Дробовик: БОЕВОЙ", pull);
                Assert.Contains("[sound] Item Gun Shotgun Shoot", pull);
                Assert.DoesNotContain("Blank Pop", pull);
                var hurt = health - Health(animal);
                // Damage must be a whole number of pellets, e.g. 34 with 17 per pellet means two
                // pellets hit.
                Assert.True(hurt > 0 && hurt % pellet == 0, $"hurt by {hurt}");
            }
            else
            {
                Assert.Contains("Дробовик: холостой", pull);
                var at = Regex.Match(pull, @"Blank Pop at (\(.+\))").Groups[1].Value;
                // The empty click must play exactly where the blank pop was reported.
                Assert.Contains($"[sound] Gun No Ammo Click at {at}", pull);
                Assert.DoesNotContain("Item Gun Shotgun Shoot", pull);
                Assert.Contains("isPlaying=True", puff);
                Assert.Equal(health, Health(animal));
                // A blank must still send the Robe to investigate a non-zero position.
                Assert.DoesNotContain("onInvestigateTriggeredPosition=(0.00, 0.00, 0.00)", robe);
            }

            // Carries the animal's health into the next pull, so each pull checks only its own
            // damage.
            health = Health(animal);
        }
    }

    [Fact]
    public void MagazineIsDrawnPerLevelAndEveryShotIsLiveOnceItIsEmptyOrOutsideALevel()
    {
        var output = HostRun.Script("""
            config MagazineMin 2
            config MagazineMax 2
            load level
            spawn "Dealer's Shotgun" 0 1 1
            spawn "Dealer's Shotgun" 1 1 1
            grab "Item Gun Buckshot"
            press use
            wait 1.1
            press use
            wait 1.1
            grab "Item Gun Buckshot#2"
            press use
            wait 1.1
            charge "Item Gun Buckshot"
            wait 7
            multiplayer 2
            join
            load level
            grab "Item Gun Buckshot"
            press use
            wait 1.1
            load shop
            grab "Item Gun Buckshot"
            press use
            """);
        var answers = Answers(output);
        var pulls = answers.Where(a => a.StartsWith("press use")).ToArray();
        // The first pull draws a magazine of one live and one blank shell.
        Assert.Matches(@"Пул: новый — [LB]{2} \(1 боевых, 1 холостых\)", pulls[0]);
        Assert.Contains("осталось 0 боевых, 0 холостых", pulls[1]);
        // The second pull empties the magazine, and with no Dealer present nothing new is drawn.
        Assert.DoesNotContain("Пул: новый", pulls[1]);
        // The magazine is empty and no dealer is here: the other shotgun fires live and draws nothing.
        Assert.Contains("Дробовик: БОЕВОЙ", pulls[2]);
        Assert.DoesNotContain("Пул:", pulls[2]);
        // Charging to full draws a fresh magazine as soon as the charge ends.
        Assert.Matches(@"Дробовик заряжен: 2 из 2 патронов\s+\[Info   :BuckshotRoulette\] Пул: новый", answers.Single(a => a.StartsWith("wait 7")));
        // A player joining receives the current magazine state as an event to all players.
        Assert.Matches(@"\[event\] BuckshotRoulette.ShellPool → All: 2\|1\|1\|True\|3", answers.Single(a => a.StartsWith("join")));
        // Loading a new level in multiplayer draws a fresh magazine on the first pull and
        // broadcasts it.
        Assert.Matches(@"Пул: новый — [LB]{2} [^\n]*\n\[event\] BuckshotRoulette.ShellPool → All: 2\|1\|1\|True\|0", pulls[3]);
        Assert.Contains("Дробовик: БОЕВОЙ", pulls[4]);
        // In the shop the gun fires live and draws no magazine.
        Assert.DoesNotContain("Пул:", pulls[4]);
    }

    [Fact]
    public void EmptiedMagazineIsReloadedWhileADealerIsOnTheLevel()
    {
        var output = HostRun.Script("""
            config MagazineMin 2
            config MagazineMax 2
            load level
            spawn "Dealer's Shotgun" 0 1 1
            spawn Dealer 0 0 -30
            grab "Item Gun Buckshot"
            press use
            wait 1.1
            press use
            """);
        // The Dealer's spawn alone is enough to draw a magazine.
        Assert.Contains("Пул: новый", Answers(output).Single(a => a.StartsWith("spawn Dealer")));
        // Once emptied, the magazine is drawn again on the next pull because a Dealer is on the
        // level.
        Assert.Matches(@"осталось 0 боевых, 0 холостых[\s\S]*Пул: новый — [LB]{2} ", Answers(output).Last());
    }

    [Fact]
    public void RevealDropsLiveShellsFirstThenShowsTheCountsAndFadesAndRestartsOnANewLoad()
    {
        var output = HostRun.Script("""
            load level
            spawn "Dealer's Shotgun" 1 1 1
            grab "Item Gun Buckshot"
            press use
            wait 0.6
            show ui
            load level
            grab "Item Gun Buckshot"
            press use
            show ui
            wait 7
            show ui
            """);
        // Three snapshots: mid-reveal after 0.6 s, just after a pull on the new level, and 7 s
        // later.
        var shows = Answers(output).Where(a => a.StartsWith("show ui")).ToArray();
        Assert.Contains("CanvasGroup.alpha=1", shows[0]);
        Assert.Matches(@"\n\[host\]       Live pos", shows[0]);
        // While the shells drop, the count text stays empty.
        Assert.Contains("TextMeshProUGUI.text=\"\"", shows[0]);
        // The second level's load starts the reveal over: the old row is gone.
        Assert.DoesNotMatch(@"\[host\]       (Live|Blank) pos", shows[1]);
        Assert.Contains("TextMeshProUGUI.text=\"\"", shows[1]);

        var second = Regex.Matches(output, @"Пул: новый — ([LB]+) ")[1].Groups[1].Value;
        var row = string.Concat(Regex.Matches(shows[2], @"\[host\]       (Live|Blank) pos").Select(m => m.Groups[1].Value[0]));
        // Live shells are laid out before blanks whatever order they fire in, e.g. a magazine of
        // BLB shows as LBB.
        Assert.Equal(new string('L', second.Count(c => c == 'L')) + new string('B', second.Count(c => c == 'B')), row);
        Assert.Contains($"TextMeshProUGUI.text=\"Live: {second.Count(c => c == 'L')}   Blank: {second.Count(c => c == 'B')}\"", shows[2]);
        // After the counts appear, the overlay fades out fully.
        Assert.Contains("CanvasGroup.alpha=0", shows[2]);
    }

    [Fact]
    public void PoolEventIsRefusedUnlessWellFormed()
    {
        // Each of these strings is expected to be rejected by the ShellPool handler.
        string[] malformed = ["6|2|4|True", "x|2|4|True|0", "6|2|4|yes|0", "6|2|4|True|-1", "1|1|0|False|0", "6|-1|4|False|0", "6|7|4|False|0", "6|0|0|True|0"];
        var output = HostRun.Script($"""
            multiplayer 2
            load level
            spawn "Dealer's Shotgun" 0 1 1
            {string.Join("\n", malformed.Select(m => "event BuckshotRoulette.ShellPool " + m))}
            event BuckshotRoulette.ShellPool 3|0|0|False|0
            show "Item Gun Buckshot/Battery Visuals"
            event BuckshotRoulette.ShellPool 4|1|2|True|5
            show "Item Gun Buckshot/Battery Visuals"
            show ui
            event BuckshotRoulette.ShellPool 4|1|2|True|0
            wait 5
            show ui
            """);
        var events = Answers(output).Where(a => a.StartsWith("event")).ToArray();
        // Events are answered in script order, so the first eight answers belong to the malformed
        // strings.
        foreach (var refused in events.Take(malformed.Length))
        {
            Assert.Contains("[Warning:BuckshotRoulette] Получено некорректное состояние пула патронов", refused);
        }

        // The three well-formed events must raise no warning at all.
        Assert.All(events.Skip(malformed.Length), a => Assert.DoesNotContain("[Warning", a));
        // The prefix "show" also picks up "show ui", giving four answers: two battery displays and
        // two overlay snapshots.
        var shows = Answers(output).Where(a => a.StartsWith("show")).ToArray();
        // An empty magazine without the reveal is what a joining player gets; one for another player only resizes.
        Assert.Contains("batteryBars=3", shows[0]);
        Assert.Contains("batteryBars=4", shows[1]);
        Assert.DoesNotContain("Shell Overlay", shows[2]);
        // A magazine event whose last field is 0 runs the reveal, and after 5 s it shows that
        // magazine's counts.
        Assert.Contains("Live: 1   Blank: 2", shows[3]);
    }
}
