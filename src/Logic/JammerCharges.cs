/*
 * Stores a small charge count that is restored from a saved percentage, spends one charge per use
 * and enforces a cooldown between uses.
 */
namespace BuckshotRoulette.Logic;

public sealed class JammerCharges
{
    public const int Capacity = 3;
    public const double CooldownSeconds = 1.5;

    public int Remaining { get; private set; }
    /// <summary>
    /// Integer division truncates: 2 of 3 charges saves as 66.
    /// </summary>
    public int SavedPercent => Remaining * 100 / Capacity;

    double _readyAt = double.NegativeInfinity;

    public JammerCharges(int savedPercent)
    {
        var percent = Math.Min(100, Math.Max(0, savedPercent));
        // The saved value is clamped to 0–100 and rounded half away from zero: 50% gives 1.5,
        // which becomes 2 charges.
        Remaining = (int)Math.Round(percent * Capacity / 100.0, MidpointRounding.AwayFromZero);
    }

    public bool TryUse(double time)
    {
        // _readyAt starts at negative infinity, so the first use with a finite time succeeds
        // whenever a charge is left.
        if (Remaining <= 0 || double.IsNaN(time) || double.IsInfinity(time) || time < _readyAt)
            return false;
        Remaining--;
        _readyAt = time + CooldownSeconds;
        return true;
    }
}
