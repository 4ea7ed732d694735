using System.Text.RegularExpressions;
using Xunit;

namespace BuckshotRoulette.Tests;

/// <summary>J14, J18 and J19: the Dealer enemy, the shot ledger and the dealer's damage rules, played in the host.
/// The shared magazine is drawn at random, so the checks hold whatever it holds.</summary>
public class DealerTests
{
    const string Fired = @"Дилер выстрелил в Player: (БОЕВОЙ|холостой)";
    const string Drawn = @"Пул: (БОЕВОЙ|холостой)";
    const string ClickOnDealer = "[sound] Gun No Ammo Click at (0.00, 1.45,";

    static int Count(string text, string pattern) => Regex.Matches(text, pattern).Count;

    static int Health(string text) => int.Parse(Regex.Match(text, @"healthCurrent=(\d+)").Groups[1].Value);

    /// <summary>The parts of the output that follow each occurrence of the command line, up to the next one.</summary>
    static string[] After(string output, string command) => output.Split("> " + command + "\n").Skip(1).ToArray();

    [Fact]
    public void DealerNoticesAimsAndFiresInTheMagazinesOrderThenIgnoresThatPlayer()
    {
        var output = HostRun.Script(
            "load level\nconfig PlayerDamage 40\nconfig DealerShootRange 14\nconfig DealerSpeed 1.5\nconfig DealerRetargetCooldown 8\n" +
            "spawn \"Enemy - Dealer\" 0 0 12\nwait 3.5\nshow Controller\nstun Dealer 3\nwait 3.4\nstun Dealer 6\nwait 10\nshow Controller\nshow player\nquit\n");
        var magazine = Regex.Match(output, "Пул: новый — ([LB]+)").Groups[1].Value;
        var shots = Regex.Matches(output, Fired).Select(m => m.Groups[1].Value == "БОЕВОЙ").ToList();
        Assert.Equal(2, shots.Count);
        Assert.Equal(magazine.Substring(0, 2).Select(c => c == 'L'), shots);
        Assert.True(output.IndexOf("Дилер заметил Player") < output.IndexOf("Дилер выстрелил"));
        // Within the 14 m range it fires where it stands, 13.5 m away, without closing in.
        Assert.Matches(@"Controller: active, position \(0\.00, 0\.25, 11\.\d\d\)", output);
        // Up again inside the 8 s cooldown it sees the player and ignores them; after it, it notices and fires again.
        var parts = output.Split("[host] stun Enemy - Dealer(Clone) for ");
        Assert.DoesNotContain("Дилер заметил", parts[1]);
        Assert.Contains("Дилер заметил Player", parts[2]);
        Assert.Contains("PlayerHealth: health=" + (100 - 40 * shots.Count(live => live)) + ",", output);
        // Leaving after the shot at DealerSpeed + 1.
        Assert.Contains("NavMeshAgent: speed=2.5,", parts[2]);
    }

    [Fact]
    public void StunnedDealerDropsItsGunAndCoversItsFace_ShotDeadItDespawnsWithAShake()
    {
        var output = HostRun.Script(
            "load level\nconfig PlayerDamage 0\nconfig MagazineMin 2\nconfig MagazineMax 2\nspawn \"Enemy - Dealer\" 0 0 1.5\n" +
            "stun Dealer 5\nwait 1\nshow gun\nshow hand_cover_l\nshow \"Collider (1)\"\nwait 5\nshow gun\nshow \"Collider (1)\"\n" +
            "stun Dealer 60\nspawn \"Item Gun Buckshot\"\ngrab \"Item Gun Buckshot\"\nlook Rigidbody\n" +
            "press use\nwait 0.2\nshow camera\nwait 1\npress use\nwait 0.2\nshow camera\nshow \"Enemy - Dealer\"\nquit\n");
        var down = output.Split("> wait 5\n")[0];
        var up = output.Split("> wait 5\n")[1].Split("> stun Dealer 60")[0];
        Assert.Contains("Дилер оглушён: роняет дробовик, закрывает лицо", down);
        Assert.Matches(@"gun: active, position \([-\d.]+, 0\.0\d, [-\d.]+\), layer \d+, parent none", down);
        Assert.Contains("hand_cover_l: active", down);
        Assert.Contains("isTrigger=False, enabled=False", down);
        Assert.Contains("Дилер пришёл в себя", up);
        Assert.Contains("parent Arms", up);
        Assert.Contains("isTrigger=False, enabled=True", up);
        // Two shells, one live: the live one's pellets kill it, and it despawns with a camera shake.
        Assert.Equal(1, Count(output, "Игрок попал по дилеру: патрон БОЕВОЙ"));
        Assert.Contains("Spawned=False", output);
        Assert.Matches(@"CameraShake: strength=[1-9]", output);
    }

    [Fact]
    public void DealerMusicLoadsAndLoops_AMissingTrackIsOnlyLogged()
    {
        const string script = "load level\nspawn \"Enemy - Dealer\" 0 0 30\nwait 6\nshow \"Dealer Visual\"\nquit\n";
        var output = HostRun.Script(script);
        Assert.Matches(@"Музыка дилера загружена: \d+\.\d с", output);
        Assert.Matches(@"AudioSource: clip=General .*loop=True.*isPlaying=True, time=[0-3]\.", output);

        var missing = HostRun.ScriptWithout("general.ogg", script);
        Assert.Contains("[Error  :BuckshotRoulette] Не удалось загрузить музыку дилера", missing);
        Assert.Equal(1, Count(missing, @"\[Error"));
        Assert.Contains("DealerVisual: Head=head", missing);
        Assert.Contains("AudioSource: clip=null", missing);
    }

    [Fact]
    public void CuffedDealerOnlyRoamsAndNeverFires()
    {
        var output = HostRun.Script(
            "load level\nspawn \"Enemy - Dealer\" 0 0 0.3\nstun Dealer 3\nspawn \"Item Handcuffs\"\ngrab \"Item Handcuffs\"\nlook Rigidbody\n" +
            "press interact\nwait 20\nshow Controller\nquit\n");
        Assert.Contains("Наручники: обезоружен", output);
        Assert.Contains("Дилер пришёл в себя", output);
        Assert.DoesNotContain("Дилер выстрелил", output);
        Assert.DoesNotContain("Дилер заметил", output);
        Assert.Contains("EnemyDealer: CurrentState=Roam,", output);
    }

    /// <summary>J19: each vanilla shotgun shot draws one shell; live pellets hurt, a blank is blocked with one click;
    /// a valuable under 1 kg does not stun it, a heavier one does, and both still hurt without a shell.</summary>
    [Fact]
    public void PlayerWeaponHitsDrawFromTheMagazineAndLightValuablesDoNotStun()
    {
        var shot = "look Rigidbody\npress use\nwait 1.2\nshow Controller\n";
        var output = HostRun.Script(
            "load level\nconfig PlayerDamage 0\nconfig MagazineMin 2\nconfig MagazineMax 2\nspawn \"Enemy - Dealer\" 0 0 4\nwait 0.5\nspawn \"Valuable Arctic Keycard\" 0 1 2\n" +
            "impact \"Valuable Arctic Keycard\" Rigidbody\nshow Controller\nspawn \"Valuable Globe\" 0 1 2\nimpact \"Valuable Globe\" Rigidbody\nshow Controller\n" +
            "stun Dealer 60\nspawn \"Item Gun Shotgun\"\ngrab \"Item Gun Shotgun\"\n" + shot + shot + "quit\n");
        var valuables = output.Split("> stun Dealer 60")[0];
        Assert.Contains("Удар ценностью массы 0.50 по дилеру: лёгкая, не оглушает", valuables);
        Assert.Contains("Удар ценностью массы 2.00 по дилеру: оглушает", valuables);
        Assert.Matches(@"stunTimer=0,[\s\S]*stunTimer=[1-9]", valuables);
        Assert.DoesNotMatch(Drawn, valuables);
        var health = Health(valuables.Split("> impact \"Valuable Globe\"")[1]);
        Assert.True(health < 100);
        // Two shells, one of each kind.
        Assert.Equal(new[] { "БОЕВОЙ", "холостой" }, Regex.Matches(output, Drawn).Select(m => m.Groups[1].Value).Order());
        foreach (var part in After(output, "press use"))
        {
            var draws = Regex.Matches(part, Drawn);
            Assert.Single(draws);
            var now = Health(part);
            if (draws[0].Groups[1].Value == "БОЕВОЙ")
            {
                Assert.True(now < health);
                Assert.DoesNotContain(ClickOnDealer, part);
            }
            else
            {
                Assert.Equal(health, now);
                Assert.Equal(1, Count(part, Regex.Escape(ClickOnDealer)));
                Assert.Contains("Холостой: урон, оглушение и толчок по дилеру заблокированы", part);
            }

            health = now;
        }
    }

    /// <summary>J14: a laser beam is one shot however many frames it hurts in; the next beam is another.</summary>
    [Fact]
    public void LaserBeamIsOneShotHoweverLongItLasts()
    {
        var output = HostRun.Script(
            "load level\nconfig MagazineMin 2\nconfig MagazineMax 2\nspawn \"Enemy - Dealer\" 0 0 4\nstun Dealer 60\nshow Controller\nspawn \"Item Gun Laser\"\ngrab \"Item Gun Laser\"\n" +
            "look Rigidbody\npress use 2\nshow Controller\nwait 1\npress use 2\nshow Controller\nquit\n");
        var health = Health(output.Split("> press use 2")[0]);
        foreach (var beam in output.Split("> press use 2").Skip(1))
        {
            var draws = Regex.Matches(beam, Drawn);
            Assert.Single(draws);
            var now = Health(beam);
            // A live beam hurts on every touch it lasts (5 each 0.25 s); a blank one not at all.
            Assert.True(draws[0].Groups[1].Value == "БОЕВОЙ" ? now <= health - 20 : now == health);
            health = now;
        }
    }

    /// <summary>Untagged melee hits are keyed per shooter for 0.35 s: a swing 0.3 s after the last is the same shot.</summary>
    [Fact]
    public void MeleeHitsAreOneShotPerShooterWithinTheirWindow()
    {
        var output = HostRun.Script(
            "load level\nconfig PlayerDamage 0\nspawn \"Enemy - Dealer\" 0 0 0.6\nstun Dealer 60\nspawn \"Item Melee Sword\"\ngrab \"Item Melee Sword\"\n" +
            "look Rigidbody\npress use\nwait 0.3\npress use\nwait 1.5\npress use\nwait 1\nquit\n");
        Assert.Equal(3, Count(output, "Sword Swing"));
        Assert.Equal(2, Count(output, Drawn));
        Assert.Equal(2, Count(output, "Игрок попал по дилеру"));
    }

    /// <summary>The damage patches touch only the dealer: another enemy's weapon hits take no shell, and a light
    /// valuable still stuns it.</summary>
    [Fact]
    public void OtherEnemiesTakeNoShellAndLightValuablesStillStunThem()
    {
        var output = HostRun.Script(
            "load level\nspawn \"Enemy - Animal\" 0 0 4\nwait 0.5\nspawn \"Item Gun Shotgun\"\ngrab \"Item Gun Shotgun\"\nlook Rigidbody\npress use\nwait 0.5\n" +
            "spawn \"Valuable Arctic Keycard\" 0 1 2\nimpact \"Valuable Arctic Keycard\" Rigidbody\nshow Controller\nquit\n");
        Assert.DoesNotContain("Пул:", output);
        Assert.DoesNotContain("Удар ценностью", output);
        Assert.True(Health(output) < 80 - 4);
        Assert.Matches(@"stunTimer=[1-9]", output);
    }
}
