/*
 * Tracks a timed window per player id that lasts Duration seconds from its start, keyed in one
 * dictionary of absolute deadlines. Callers pass their own clock value into every query, so
 * entries whose time has passed still stay stored but read as inactive until Expire, Remove or
 * Clear drops them. Players and Deadlines export the dictionary as two parallel arrays, and Apply
 * replaces the whole dictionary from such a pair. Apply accepts the pair only if every entry
 * passes validation.
 */
namespace BuckshotRoulette.Logic;

public sealed class AdrenalineWindow
{
    public const double Duration = 10.0;
    public const float WorldScale = 0.1f;
    readonly Dictionary<int, double> _until = new();
    public int Count => _until.Count;
    public IEnumerable<int> PlayerIds => _until.Keys;
    public int[] Players => _until.Keys.ToArray();
    public double[] Deadlines => _until.Values.ToArray();
    /// <summary>
    /// Returns the seconds left, clamped at zero, so a stale entry reads as 0 rather than a
    /// negative value.
    /// </summary>
    public double Remaining(int player, double now)
    { return _until.TryGetValue(player, out var t) ? Math.Max(0, t - now) : 0; }
    public bool Contains(int player, double now) => Remaining(player, now) > 0;
    public bool TryStart(int player, double now)
    {
        // Non-positive ids and NaN or infinite clocks are refused. A stale entry that Contains
        // reports as inactive is overwritten here, which restarts the full window.
        if (player <= 0 || !Finite(now) || Contains(player, now)) return false;
        _until[player] = now + Duration;
        return true;
    }
    public bool Remove(int player) => _until.Remove(player);
    public void Clear() => _until.Clear();
    public bool Expire(double now)
    {
        var changed = false;
        // The matching keys are copied to an array first, because removing from a Dictionary while
        // enumerating it throws.
        foreach (var id in _until.Where(pair => pair.Value <= now).Select(pair => pair.Key).ToArray())
            changed |= _until.Remove(id);
        return changed;
    }
    public bool Apply(int[] players, double[] deadlines, double now)
    {
        // Arrays must be the same length and hold at most 64 entries.
        if (!Finite(now) || players == null || deadlines == null ||
            players.Length != deadlines.Length || players.Length > 64) return false;
        var next = new Dictionary<int, double>();
        for (var i = 0; i < players.Length; i++)
        {
            // A deadline may sit at most half a second past a fresh window. With now = 100, 110.4
            // is accepted and 110.6 rejects the whole call. A duplicate id also rejects it, and on
            // rejection the current state is left untouched.
            if (players[i] <= 0 || !Finite(deadlines[i]) || deadlines[i] > now + Duration + 0.5 || next.ContainsKey(players[i])) return false;
            next.Add(players[i], deadlines[i]);
        }
        // State is replaced only after every entry has validated, and deadlines already at or
        // before now are dropped instead of stored.
        _until.Clear();
        foreach (var pair in next)
            if (pair.Value > now) _until.Add(pair.Key, pair.Value);
        return true;
    }
    public static float ForceMultiplier(float compensation, bool impulse)
    {
        return impulse ? compensation : compensation * compensation;
    }
    static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
