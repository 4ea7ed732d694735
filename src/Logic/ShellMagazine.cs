/*
 * Holds a shotgun magazine as an ordered queue of live and blank shells, with running counts of
 * each. It can be built from a list, generated at random, or restored from an L/B string. Fire
 * removes shells from the front and Serialize writes them in that same order.
 */
namespace BuckshotRoulette.Logic;

using System.Collections;

/// <summary>Магазин со случайным ненулевым числом живых и холостых патронов.</summary>
public sealed class ShellMagazine : IEnumerable<Shell>
{
    readonly Queue<Shell> _queue;
    /// <summary>
    /// Live and Blank are updated alongside the queue, so Remaining and LiveChance never need to
    /// recount it.
    /// </summary>
    public int Live { get; private set; }
    public int Blank { get; private set; }

    public ShellMagazine(IEnumerable<Shell> shells)
    {
        _queue = new Queue<Shell>(shells);
        foreach (var shell in _queue)
            if (shell == Shell.Live) Live++; else Blank++;
    }

    public static ShellMagazine Random(System.Random rng, int minTotal, int maxTotal)
    {
        if (minTotal < 2) throw new System.ArgumentOutOfRangeException(nameof(minTotal), "нужно минимум 2 патрона: живой и холостой");
        if (maxTotal < minTotal) throw new System.ArgumentOutOfRangeException(nameof(maxTotal));
        // Next's upper bound is exclusive, so maxTotal + 1 makes maxTotal reachable.
        var total = rng.Next(minTotal, maxTotal + 1);
        // Live lands in 1..total-1, so every random magazine holds at least one shell of each
        // kind. This is why minTotal must be at least 2.
        var live = rng.Next(1, total);
        var shells = new Shell[total];
        for (var i = 0; i < total; i++) shells[i] = i < live ? Shell.Live : Shell.Blank;
        // A Fisher–Yates shuffle of the sorted array. For total 5 and live 3, LLLBB is permuted
        // uniformly.
        for (var i = total - 1; i > 0; i--)
        {
            var j = rng.Next(i + 1);
            (shells[i], shells[j]) = (shells[j], shells[i]);
        }
        return new ShellMagazine(shells);
    }

    public int Remaining => Live + Blank;
    public bool IsEmpty => Remaining == 0;
    public double LiveChance => Remaining == 0 ? 0 : (double)Live / Remaining;

    public Shell Fire()
    {
        // Firing from an empty magazine throws, so callers should check IsEmpty first.
        if (_queue.Count == 0) throw new System.InvalidOperationException("магазин пуст");
        var shell = _queue.Dequeue();
        if (shell == Shell.Live) Live--; else Blank--;
        return shell;
    }

    /// <summary>Строка патронов: B = холостой, L = живой, слева — что выпадет раньше.</summary>
    public string Serialize()
    {
        var chars = new System.Text.StringBuilder(_queue.Count);
        foreach (var shell in _queue) chars.Append(shell == Shell.Live ? 'L' : 'B');
        return chars.ToString();
    }

    public static ShellMagazine Deserialize(string data)
    {
        var shells = new List<Shell>(data.Length);
        // An empty string yields an empty magazine, and any character other than an uppercase L or
        // B throws FormatException.
        foreach (var c in data)
            shells.Add(c switch
            {
                'L' => Shell.Live,
                'B' => Shell.Blank,
                _ => throw new System.FormatException($"неизвестный патрон '{c}'"),
            });
        return new ShellMagazine(shells);
    }

    public IEnumerator<Shell> GetEnumerator() => _queue.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
