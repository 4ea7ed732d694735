/*
 * Unit tests for the engine-free rules: shell magazines, the shot ledger that lets each shot take
 * one shell, jammer charges, the adrenaline window, phone speech text, retreat targets, heal
 * rounding, medicine rolls and the hacksaw boost. Each test drives one type directly, with fixed
 * inputs or a seeded System.Random, so the results are repeatable without the host.
 */
using BuckshotRoulette.Logic;
using Xunit;

namespace BuckshotRoulette.Tests;

/// <summary>The engine-free rules the jobs rest on (src/Logic).</summary>
public class LogicTests
{
    [Fact]
    public void RandomMagazinesHoldBothKindsWithinTheirBounds()
    {
        // Seed 7 makes the 200 draws repeatable.
        var rng = new System.Random(7);
        for (var i = 0; i < 200; i++)
        {
            var magazine = ShellMagazine.Random(rng, 2, 8);
            Assert.InRange(magazine.Remaining, 2, 8);
            Assert.True(magazine.Live >= 1 && magazine.Blank >= 1);
        }
        // A minimum below 2 throws, and so does a minimum above the maximum.
        Assert.Throws<System.ArgumentOutOfRangeException>(() => ShellMagazine.Random(rng, 1, 8));
        Assert.Throws<System.ArgumentOutOfRangeException>(() => ShellMagazine.Random(rng, 5, 4));
    }

    [Fact]
    public void MagazineFiresInOrderAndRoundTrips()
    {
        var magazine = ShellMagazine.Deserialize("LBB");
        Assert.Equal((1, 2), (magazine.Live, magazine.Blank));
        // One live shell in three, compared to six decimal places.
        Assert.Equal(1 / 3.0, magazine.LiveChance, 6);
        Assert.Equal(Shell.Live, magazine.Fire());
        // Serialize writes only the shells that remain, starting from the next one.
        Assert.Equal("BB", magazine.Serialize());
        Assert.Equal(Shell.Blank, magazine.Fire());
        Assert.Equal(Shell.Blank, magazine.Fire());
        Assert.True(magazine.IsEmpty);
        Assert.Equal(0, magazine.LiveChance);
        Assert.Throws<System.InvalidOperationException>(() => magazine.Fire());
        Assert.Throws<System.FormatException>(() => ShellMagazine.Deserialize("LX"));
        // An empty string gives an empty magazine rather than a format error.
        Assert.True(ShellMagazine.Deserialize("").IsEmpty);
    }

    [Fact]
    public void LedgerTakesOneShellPerKeyUntilItExpires()
    {
        var ledger = new ShotLedger();
        var taken = 0;
        // Take returns true, false, true and so on in turn, and the counter records how many
        // shells were drawn.
        bool Take() { taken++; return taken % 2 == 1; }
        var key = ShotLedger.ShotKey(5);
        Assert.True(ledger.Resolve(key, 0, 1, Take, out var fresh));
        Assert.True(fresh);
        // The same key within its one-second window returns the first result without drawing
        // again, so fresh is false and taken stays at 1.
        Assert.True(ledger.Resolve(key, 0.5, 1, Take, out fresh));
        Assert.False(fresh);
        Assert.Equal(1, taken);
        // Past its window the key is pruned and the next shot takes a new shell.
        Assert.False(ledger.Resolve(key, 1.0, 1, Take, out fresh));
        Assert.Equal(2, taken);
        // Shot and shooter keys built from the same number differ, and this holds for -1 as well.
        Assert.NotEqual(ShotLedger.ShotKey(5), ShotLedger.ShooterKey(5));
        Assert.NotEqual(ShotLedger.ShooterKey(-1), ShotLedger.ShotKey(-1));
    }

    [Fact]
    public void LedgerReservationIsConfirmedOnceWithoutASecondShell()
    {
        var ledger = new ShotLedger();
        var taken = 0;
        var key = ShotLedger.ShooterKey(3);
        Assert.True(ledger.Reserve(key, 0, 1, () => { taken++; return true; }));
        // The second Reserve on the same key does not call its delegate, so taken stays at 1 and
        // the first result stands.
        Assert.True(ledger.Reserve(key, 0, 1, () => { taken++; return false; }));
        // Resolve confirms the reservation: fresh is true, yet no second shell is taken.
        Assert.True(ledger.Resolve(key, 0.1, 1, () => { taken++; return false; }, out var fresh));
        Assert.True(fresh);
        Assert.Equal(1, taken);
        Assert.True(ledger.Forget(key));
        Assert.Equal(0, ledger.Count);
    }

    [Fact]
    public void JammerChargesRoundFromPercentAndCoolDown()
    {
        // The tested values fit percent divided by 33⅓, rounded, with at most 3 charges. For
        // example, 50 gives 1.5, which becomes 2, and 250 is capped at 3.
        Assert.Equal(3, new JammerCharges(100).Remaining);
        Assert.Equal(2, new JammerCharges(66).Remaining);
        Assert.Equal(2, new JammerCharges(50).Remaining);
        Assert.Equal(0, new JammerCharges(10).Remaining);
        Assert.Equal(3, new JammerCharges(250).Remaining);
        var charges = new JammerCharges(100);
        Assert.True(charges.TryUse(0));
        // A use 1.4 s after the last one fails while one at 1.5 s succeeds, and a NaN time never
        // passes.
        Assert.False(charges.TryUse(1.4));
        Assert.False(charges.TryUse(double.NaN));
        Assert.True(charges.TryUse(1.5));
        // After two of the three charges are used, 33 percent is saved.
        Assert.Equal(33, charges.SavedPercent);
        Assert.True(charges.TryUse(10));
        // After the third use no charge remains, so a later use fails.
        Assert.False(charges.TryUse(20));
        Assert.Equal(0, charges.SavedPercent);
    }

    [Fact]
    public void AdrenalineWindowIsNeverExtendedAndExpires()
    {
        var window = new AdrenalineWindow();
        // A first argument of 0 is refused, and so is a NaN start time.
        Assert.False(window.TryStart(0, 0));
        Assert.False(window.TryStart(1, double.NaN));
        Assert.True(window.TryStart(1, 0));
        // A second start during a live window fails rather than extending it.
        Assert.False(window.TryStart(1, 5));
        // Five seconds remain at time 5 for a window started at 0, so it lasts ten seconds in all.
        Assert.Equal(5, window.Remaining(1, 5), 6);
        Assert.False(window.Expire(9.9));
        Assert.True(window.Expire(10));
        Assert.False(window.Contains(1, 10));
        Assert.True(window.TryStart(1, 10));
        // Inside the window the multiplier passes through unchanged, while outside it 0.1 becomes
        // 0.01.
        Assert.Equal(0.1f, AdrenalineWindow.ForceMultiplier(0.1f, true));
        Assert.Equal(0.01f, AdrenalineWindow.ForceMultiplier(0.1f, false), 6);
    }

    [Fact]
    public void AdrenalineSnapshotIsAppliedWholeOrNotAtAll()
    {
        var window = new AdrenalineWindow();
        window.TryStart(4, 0);
        // Each rejected snapshot leaves the window as it was. The cases are duplicate player ids,
        // a time of 11 beyond the ten-second window, and arrays of different lengths.
        Assert.False(window.Apply(new[] { 2, 2 }, new[] { 5.0, 6.0 }, 0));
        Assert.False(window.Apply(new[] { 2 }, new[] { 11.0 }, 0));
        Assert.False(window.Apply(new[] { 2 }, new[] { 5.0, 6.0 }, 0));
        Assert.Equal(new[] { 4 }, window.Players);
        // A valid snapshot replaces the whole set. Player 3, whose time is -1, is not kept.
        Assert.True(window.Apply(new[] { 2, 3 }, new[] { 5.0, -1.0 }, 0));
        Assert.Equal(new[] { 2 }, window.Players);
    }

    [Fact]
    public void PhoneSpeechStressesKnownNamesAndPicksTheLanguage()
    {
        // Tags are stripped and a known name gets its stress mark. Text that is already stressed
        // is left as it is.
        Assert.Equal("Ди́лер", PhoneSpeech.Prepare("<b>дилер</b>"));
        Assert.Equal("Ди́лер", PhoneSpeech.Prepare("Ди́лер"));
        Assert.Equal("Nearby. Dealer.", PhoneSpeech.ForName("Dealer"));
        Assert.StartsWith("Ря́дом. ", PhoneSpeech.ForName("Мантия"));
        // Names that are blank or consist only of tags give an empty string.
        Assert.Equal(string.Empty, PhoneSpeech.ForName("  "));
        Assert.Equal(string.Empty, PhoneSpeech.ForName("<i></i>"));
    }

    [Fact]
    public void RetreatGoesHalfAgainAwayOnTheGround()
    {
        // Starting from (4, 1, 0) and moving away from the origin half again as far gives X = 4 +
        // 2 = 6, with the height kept at 1.
        var target = Retreat.Target(new System.Numerics.Vector3(4, 1, 0), System.Numerics.Vector3.Zero)!.Value;
        Assert.Equal(6, target.X, 4);
        Assert.Equal(1, target.Y, 4);
        Assert.Equal(0, target.Z, 4);
        // A point straight above the origin has no horizontal direction, so there is no target.
        Assert.Null(Retreat.Target(new System.Numerics.Vector3(0, 3, 0), System.Numerics.Vector3.Zero));
    }

    [Fact]
    public void HealsRoundUpAndMedicineRollsBothWays()
    {
        Assert.Equal(10, Heal.PercentOfMax(100, 10));
        // 10 percent of 101 is 10.1, which rounds up to 11.
        Assert.Equal(11, Heal.PercentOfMax(101, 10));
        var rng = new System.Random(1);
        var seen = new HashSet<int>();
        // With seed 1, fifty rolls at 95 give exactly the two values +19 and -10.
        for (var i = 0; i < 50; i++) seen.Add(Medicine.RollDelta(95, rng));
        Assert.Equal(new HashSet<int> { 19, -10 }, seen);
    }

    [Fact]
    public void HacksawBoostDoublesOneHitOnly()
    {
        var boost = new HacksawBoost();
        // While unarmed, Consume returns the damage unchanged.
        Assert.Equal(15, boost.Consume(15));
        Assert.True(boost.Arm());
        // Arming a boost that is already armed returns false.
        Assert.False(boost.Arm());
        Assert.Equal(30, boost.Consume(15));
        // The doubled hit spends the charge, so the next hit is plain.
        Assert.Equal(15, boost.Consume(15));
    }
}
