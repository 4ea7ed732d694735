namespace BuckshotRoulette.Logic;

/// <summary>Патрон магазина: боевой или холостой.</summary>
public enum Shell
{
    Live,
    Blank,
}
