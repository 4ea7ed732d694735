/*
 * Computes a retreat point that moves an enemy straight away from a threat source in the
 * horizontal plane. It keeps the enemy's height and travels half the horizontal distance between
 * them.
 */
using System;
using System.Numerics;

namespace BuckshotRoulette.Logic;

public static class Retreat
{
    /// <summary>Путь отступления — половина расстояния до источника.</summary>
    public static float Distance(float distanceToSource) => distanceToSource * 0.5f;

    /// <summary>Назад от источника угрозы в горизонтальной плоскости.</summary>
    public static Vector3? Target(Vector3 enemy, Vector3 source)
    {
        var dx = enemy.X - source.X;
        var dz = enemy.Z - source.Z;
        var len = MathF.Sqrt(dx * dx + dz * dz);
        // With the enemy directly above or below the source there is no horizontal direction, and
        // the division below would blow up, so no target is returned.
        if (len < 1e-4f) return null;
        var distance = Distance(len);
        // Enemy (4,0,0) and source (0,0,0) give len 4 and distance 2, so the target is (6,0,0).
        return new Vector3(enemy.X + dx / len * distance, enemy.Y, enemy.Z + dz / len * distance);
    }
}
