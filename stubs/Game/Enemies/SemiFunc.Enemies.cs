// Stand-in for the host game's SemiFunc helpers about enemies and level points.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class SemiFunc
{
    public static List<LevelPoint> LevelPointsGetAll() => EnemyWorld.LevelPoints.Where(p => p != null).ToList();

    /// <summary>A random level point between minDistance and maxDistance from position; null when none.</summary>
    public static LevelPoint LevelPointGet(Vector3 position, float minDistance, float maxDistance)
    {
        var points = LevelPointsGetAll().Where(p =>
        {
            var d = Vector3.Distance(p.transform.position, position);
            return d >= minDistance && d <= maxDistance;
        }).ToList();
        return points.Count == 0 ? null : points[Random.Range(0, points.Count)];
    }

    /// <summary>Of the points whose nearest player is between minDistance and maxDistance away, the one nearest position.</summary>
    public static LevelPoint LevelPointGetPlayerDistance(Vector3 position, float minDistance, float maxDistance) =>
        LevelPointsGetAll().Where(p =>
        {
            var d = EnemyWorld.NearestPlayerDistance(p.transform.position);
            return d >= minDistance && d <= maxDistance;
        }).OrderBy(p => Vector3.Distance(p.transform.position, position)).FirstOrDefault();

    /// <summary>The point farthest from the players that is at least minDistance from position.</summary>
    public static LevelPoint LevelPointGetFurthestFromPlayer(Vector3 position, float minDistance) =>
        LevelPointsGetAll().Where(p => !p.Truck && Vector3.Distance(p.transform.position, position) >= minDistance)
            .OrderByDescending(p => EnemyWorld.NearestPlayerDistance(p.transform.position)).FirstOrDefault();

    public static int EnemyGetIndex(Enemy enemy) =>
        enemy == null || EnemyDirector.instance == null ? -1 : EnemyDirector.instance.enemiesSpawned.IndexOf(enemy.EnemyParent);

    public static Enemy EnemyGetFromIndex(int index)
    {
        var list = EnemyDirector.instance != null ? EnemyDirector.instance.enemiesSpawned : null;
        return list == null || index < 0 || index >= list.Count || list[index] == null ? null : list[index].Enemy;
    }

    /// <summary>Puts a spawning enemy's controller on the navmesh and its body with it; false when it is not spawned.</summary>
    public static bool EnemySpawn(Enemy enemy)
    {
        if (enemy == null || enemy.EnemyParent == null || !enemy.EnemyParent.Spawned) return false;
        enemy.EnemyTeleported(enemy.transform.position);
        enemy.CurrentState = EnemyState.Spawn;
        enemy.SpawnTimer = 1f;
        return true;
    }

    public static bool EnemySpawnIdlePause() => EnemyDirector.instance != null && EnemyDirector.instance.spawnIdlePauseTimer > 0f;

    public static bool EnemyForceLeave(Enemy enemy) => enemy != null && enemy.EnemyParent != null && enemy.EnemyParent.forceLeave;

    public static void EnemyLeaveStart(Enemy enemy)
    {
        if (enemy != null && enemy.EnemyParent != null) enemy.EnemyParent.forceLeave = false;
    }

    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default");
}
