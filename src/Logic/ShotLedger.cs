/*
 * Makes sure a shot's shell is taken from the magazine at most once per key. The first call runs
 * the supplied take callback and caches its result, and repeats within the time window get that
 * cached result back. Reserve records an unfinished entry and Resolve finishes it. Prune runs
 * first on both calls, so an expired key can trigger take again.
 */
namespace BuckshotRoulette.Logic;

/// <summary>Резерв и подтверждение выстрела берут патрон из магазина по ключу ровно один раз.</summary>
public sealed class ShotLedger
{
    /// <summary>
    /// Each key maps to its absolute expiry time, the cached take result, and whether Resolve has
    /// already finished it.
    /// </summary>
    readonly Dictionary<long, (double expiresAt, bool result, bool finished)> _entries = new();
    readonly List<long> _expired = new();
    public int Count => _entries.Count;
    /// <summary>
    /// The shot id is zero-extended into the low 32 bits. ShooterKey also sets bit 32, so the two
    /// key families never collide: id -1 gives 0xffffffff and 0x1ffffffff respectively.
    /// </summary>
    public static long ShotKey(int shotId) => shotId & 0xffffffffL;
    public static long ShooterKey(int shooterId) => (1L << 32) | (shooterId & 0xffffffffL);

    public bool Resolve(long key, double now, double window, System.Func<bool> take, out bool fresh)
    {
        Prune(now);
        // A repeated key returns the cached result without calling take. fresh is true only the
        // first time Resolve finishes a reserved entry, and the original expiry is kept.
        if (_entries.TryGetValue(key, out var existing))
        {
            fresh = !existing.finished;
            _entries[key] = (existing.expiresAt, existing.result, true);
            return existing.result;
        }
        var result = take();
        _entries[key] = (now + window, result, true);
        fresh = true;
        return result;
    }

    public bool Forget(long key) => _entries.Remove(key);

    /// <summary>Резервирует патрон для выстрела, не завершая запись.</summary>
    public bool Reserve(long key, double now, double window, System.Func<bool> take)
    {
        Prune(now);
        // Reserving an existing key, finished or not, returns its cached result and does not touch
        // the entry.
        if (_entries.TryGetValue(key, out var existing)) return existing.result;
        var result = take();
        _entries[key] = (now + window, result, false);
        return result;
    }

    void Prune(double now)
    {
        // Expired keys are gathered in a reused list and removed afterwards, because removing
        // during dictionary enumeration throws.
        foreach (var pair in _entries)
            if (pair.Value.expiresAt <= now) _expired.Add(pair.Key);
        foreach (var key in _expired) _entries.Remove(key);
        _expired.Clear();
    }
}
