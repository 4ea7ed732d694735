using System;

namespace BuckshotRoulette.Logic;

/// <summary>Пиво и сигареты: 10%, медицина: поровну 20% или 10% урона. Всегда вверх.</summary>
public static class Heal
{
    /// <param name="maxHealth">максимум здоровья, проценты берутся от него</param>
    public static int PercentOfMax(int maxHealth, int percent)
        => (int)Math.Ceiling(maxHealth * percent / 100.0);
}

/// <summary>Таблетки: равновероятный исход — плюс или минус.</summary>
public static class Medicine
{
    /// <returns>положительное число — вылечить, отрицательное — нанести урона</returns>
    public static int RollDelta(int maxHealth, System.Random rng)
        => rng.Next(2) != 0 ? -Heal.PercentOfMax(maxHealth, 10) : Heal.PercentOfMax(maxHealth, 20);
}
