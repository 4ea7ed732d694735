namespace BuckshotRoulette.Valuables;

/// <summary>What a consumable valuable does when used: see ConsumableValuable.Apply.</summary>
internal enum ConsumableKind
{
    Beer,
    Cigarettes,
    Medicine,
}
