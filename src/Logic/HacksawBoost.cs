/*
 * Holds a one-shot flag that doubles the next damage value passed through it and then turns itself
 * off.
 */
namespace BuckshotRoulette.Logic;

public sealed class HacksawBoost
{
    public bool Active { get; private set; }
    /// <summary>
    /// Returns false when the boost is already armed, so arming twice never stacks the doubling.
    /// </summary>
    public bool Arm()
    {
        if (Active) return false;
        Active = true;
        return true;
    }
    public int Consume(int damage)
    {
        if (!Active) return damage;
        Active = false;
        return damage * 2;
    }
}
