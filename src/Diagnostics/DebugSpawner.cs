/*
 * Debug-spawns content once per generated level if any of four level-start settings is on, and
 * only on the master client or in single player. Update polls every frame until the level is
 * generated, the current level is one of the run's levels, the player avatar has left the world
 * origin and, for truck spawns, the truck spawn point exists. It then records the level in
 * _spawnedFor so the spawn runs once. Items and valuables go to fixed slots offset from the truck
 * spawn point in the truck's yaw, and a downward raycast drops them onto the truck floor. The
 * dealer and the mass kit are placed relative to the player.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BuckshotRoulette.Core;
using BuckshotRoulette.Dealer;
using BuckshotRoulette.Valuables;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;
using RepoItems = REPOLib.Modules.Items;
using RepoValuables = REPOLib.Modules.Valuables;

namespace BuckshotRoulette.Diagnostics;

/// <summary>
/// Отладочный спавн на старте уровня (только хост или одиночная игра), по настройкам:
///   слоты 0–4 фургона — BuckshotShotgun, HacksawItem, HandcuffsItem, JammerItem, AdrenalineItem;
///   слоты 5 и дальше — наши ценности;
///   дилер — в самой дальней от игрока точке уровня (не ближе 15 м);
///   набор ценностей разной массы — в ряд перед игроком.
/// Предметы в фургоне опускаются на его пол.
/// </summary>
internal sealed class DebugSpawner : MonoBehaviour
{
    /// <summary>
    /// The level instance the spawn already ran for; comparing it with LevelGenerator.Instance lets
    /// each newly generated level trigger one spawn while the same level never repeats it.
    /// </summary>
    private LevelGenerator? _spawnedFor;

    /// <summary>точка, куда отладочно заспавнен дилер</summary>
    public static Vector3? PendingDealerPoint;

    /// <summary>слоты в фургоне: смещения (вбок, вперёд) от TruckSafetySpawnPoint</summary>
    private static readonly Vector2[] TruckSlots =
    {
        new(-0.7f, 0f), new(0f, -0.6f), new(0.6f, -0.6f),
        new(0f, 0f), new(0.6f, 0f),
        new(-0.7f, 0.75f), new(0f, 0.65f), new(0.6f, 0.65f), new(-0.7f, -0.75f),
    };

    /// <summary>
    /// Only the spawn point's yaw is kept, so a tilted spawn point still yields level offsets and
    /// upright spawned objects.
    /// </summary>
    private static Quaternion TruckRotation => Quaternion.Euler(0f, TruckSafetySpawnPoint.instance.transform.eulerAngles.y, 0f);

    private void Update()
    {
        // Exits early when every debug-spawn setting is off, before any level or player state is
        // read.
        if (!Settings.SpawnValuablesOnLevelStart.Value && !Settings.SpawnDealerOnLevelStart.Value
            && !Settings.SpawnMassKitOnLevelStart.Value && !Settings.SpawnItemsOnLevelStart.Value)
            return;
        var level = LevelGenerator.Instance;
        // Waits for generation to finish; the _spawnedFor check makes everything below run once
        // per level instance.
        if (level == null || !level.Generated || level == _spawnedFor)
            return;
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return;
        // The current level must appear in RunManager.levels; any other level gets no debug
        // spawns.
        if (!RunManager.instance.levels.Contains(RunManager.instance.levelCurrent))
            return;
        var player = PlayerAvatar.instance;
        // A player still at the world origin counts as not yet placed, so the spawn waits for a
        // later frame.
        if (player == null || player.transform.position == Vector3.zero)
            return;
        // Truck spawns need TruckSafetySpawnPoint.instance; returning before _spawnedFor is set
        // means the check repeats next frame instead of giving up.
        if ((Settings.SpawnItemsOnLevelStart.Value || Settings.SpawnValuablesOnLevelStart.Value) && TruckSafetySpawnPoint.instance == null)
            return;
        // Marked before spawning, so an exception inside a spawn method does not cause a retry for
        // this level.
        _spawnedFor = level;
        if (Settings.SpawnValuablesOnLevelStart.Value)
            SpawnValuables();
        if (Settings.SpawnDealerOnLevelStart.Value)
            SpawnDealer(player);
        if (Settings.SpawnMassKitOnLevelStart.Value)
            SpawnMassKit(player);
        if (Settings.SpawnItemsOnLevelStart.Value)
            SpawnItems();
    }

    private static void SpawnItems()
    {
        SpawnItem(Items.BuckshotShotgun.Item, 0);
        SpawnItem(Items.HacksawItem.Item, 1);
        SpawnItem(Items.HandcuffsItem.Item, 2);
        SpawnItem(Items.JammerItem.Item, 3);
        SpawnItem(Items.AdrenalineItem.Item, 4);
    }

    /// <summary>
    /// Rotates the slot offset by the truck yaw and lifts it 0.35 m; for example slot 1 (0, -0.6)
    /// at yaw 90° gives spawn point + (-0.6, 0.35, 0).
    /// </summary>
    private static Vector3 TruckPosition(int slot)
    {
        var truck = TruckSafetySpawnPoint.instance.transform;
        var offset = TruckSlots[slot];
        return truck.position + TruckRotation * new Vector3(offset.x, 0.35f, offset.y);
    }

    /// <summary>Опускает предмет так, чтобы низ его коллайдеров лёг на пол фургона под точкой спавна;
    /// крутые поверхности, предметы и игроки за пол не считаются</summary>
    private static void PutOnTruckFloor(GameObject? go, Vector3 position)
    {
        if (go == null)
            return;
        // Casts from 0.1 m above the spawn point 2 m down on all layers, ignoring triggers;
        // RaycastAll returns hits unordered, so they are sorted to test the nearest first.
        var hits = Physics.RaycastAll(position + Vector3.up * 0.1f, Vector3.down, 2f, Physics.AllLayers, QueryTriggerInteraction.Ignore);
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (var hit in hits)
        {
            // Skips surfaces whose normal y is below 0.65 (steeper than about 49°) and colliders
            // belonging to grabbable objects or players.
            if (hit.normal.y < 0.65f || hit.collider.GetComponentInParent<PhysGrabObject>() != null
                || hit.collider.GetComponentInParent<PlayerAvatar>() != null)
                continue;
            // Syncs transforms so collider bounds match the just-spawned position before they are
            // measured.
            Physics.SyncTransforms();
            // Lowest point of all enabled non-trigger colliders; with none, bottom stays infinite
            // and the object is left at its spawn height.
            var bottom = float.PositiveInfinity;
            foreach (var collider in go.GetComponentsInChildren<Collider>())
                if (collider.enabled && !collider.isTrigger)
                    bottom = Mathf.Min(bottom, collider.bounds.min.y);
            if (float.IsInfinity(bottom))
                return;
            var body = go.GetComponent<Rigidbody>();
            // Shifts the object vertically so its bottom sits 0.025 m above the hit; floor at
            // y=1.00 and bottom at 1.30 gives a move of -0.275.
            var target = go.transform.position + Vector3.up * (hit.point.y + 0.025f - bottom);
            go.transform.position = target;
            if (body != null)
            {
                // The rigidbody is moved and its velocities zeroed too, so physics neither snaps
                // back to the old position nor keeps a fall speed.
                body.position = target;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            // Only the nearest qualifying surface is used.
            return;
        }
        // Reached when no hit passes the filter; the object stays where it spawned.
        Plugin.Log.LogWarning($"DebugSpawn: не найден пол фургона для {go.name}, точка {position}");
    }

    private static void SpawnItem(Item? item, int slot)
    {
        if (item == null)
            return;
        var position = TruckPosition(slot);
        var spawned = RepoItems.SpawnItem(item, position, TruckRotation);
        PutOnTruckFloor(spawned, position);
        Plugin.Log.LogInfo("DebugSpawn: " + item.itemName + " -> " + (spawned == null ? "НЕ СОЗДАН" : "в фургоне " + spawned.transform.position));
    }

    /// <summary>Пишет в лог массы всех ценностей и выкладывает перед игроком по одной ценности на каждую массу</summary>
    private static void SpawnMassKit(PlayerAvatar player)
    {
        // Keyed and ordered by mass; the first valuable seen for each mass is kept, and later ones
        // with the same mass appear only in the log.
        var byMass = new SortedDictionary<float, PrefabRef>();
        var sb = new StringBuilder("Массы ценностей (порог оглушения дилера):\n");
        foreach (var valuable in RepoValuables.AllValuables)
        {
            var obj = valuable.Prefab != null ? valuable.Prefab.GetComponent<ValuableObject>() : null;
            if (obj == null || obj.physAttributePreset == null)
                continue;
            var mass = obj.physAttributePreset.mass;
            sb.AppendLine($"  {valuable.PrefabName}: {obj.physAttributePreset.name} = {mass:F2}");
            if (!byMass.ContainsKey(mass))
                byMass[mass] = valuable;
        }
        Plugin.Log.LogInfo(sb.ToString());

        // Row centre 2.5 m in front of the player and 0.6 m up.
        var origin = player.transform.position + player.transform.forward * 2.5f + Vector3.up * 0.6f;
        var index = 0;
        foreach (var pair in byMass)
        {
            // Spaces the row 1.3 m apart, centred on origin along the player's right; with 4
            // masses the offsets are -1.95, -0.65, 0.65 and 1.95 m, lightest on the left.
            var position = origin + player.transform.right * ((index++ - (byMass.Count - 1) / 2f) * 1.3f);
            var spawned = RepoValuables.SpawnValuable(pair.Value, position, Quaternion.identity);
            Plugin.Log.LogInfo($"DebugSpawn: {pair.Value.PrefabName} (масса {pair.Key:F2}) -> {(spawned == null ? "НЕ СОЗДАН" : "лежит")}");
        }
    }

    private void SpawnValuables()
    {
        var index = 0;
        foreach (var valuable in CustomValuables.Registered)
        {
            // Valuables take slots 5 onward in CustomValuables.Registered order, after the five
            // item slots.
            var position = TruckPosition(5 + index++);
            var spawned = RepoValuables.SpawnValuable(valuable, position, TruckRotation);
            PutOnTruckFloor(spawned, position);
            Plugin.Log.LogInfo("DebugSpawn: " + valuable.PrefabName + " -> " + (spawned == null ? "НЕ СОЗДАН" : "в фургоне " + spawned.transform.position));
            // With diagnostics on, each spawned valuable is checked against
            // CustomValuables.Template by a coroutine running on this component.
            if (spawned != null && Settings.DiagnosticsEnabled.Value)
                StartCoroutine(ValuableInspect.Run(spawned, CustomValuables.Template));
        }
    }

    /// <summary>Спавнит дилера в самой дальней от игрока точке уровня вне фургона, но не ближе 15 м</summary>
    private void SpawnDealer(PlayerAvatar player)
    {
        // Without a registered dealer setup nothing spawns and PendingDealerPoint keeps its
        // previous value.
        if (DealerFactory.Setup == null)
        {
            Plugin.Log.LogError("DebugSpawn: дилер не зарегистрирован");
            return;
        }
        // Non-truck level points, farthest from the player first.
        var points = SemiFunc.LevelPointsGetAll()
            .Where(point => point != null && !point.Truck)
            .OrderByDescending(point => Vector3.Distance(point.transform.position, player.transform.position))
            .ToArray();
        Vector3? target = null;
        foreach (var point in points)
        {
            // The first point at least 15 m away with navmesh within 1.5 m wins; because the list
            // is sorted descending, once one point is under 15 m every later one is too.
            if (Vector3.Distance(point.transform.position, player.transform.position) < 15f
                || !NavMesh.SamplePosition(point.transform.position, out var hit, 1.5f, NavMesh.AllAreas))
                continue;
            // The sampled navmesh position is used, not the level point itself.
            target = hit.position;
            break;
        }
        if (!target.HasValue)
        {
            Plugin.Log.LogError("DebugSpawn: удалённая точка для дилера не найдена, спавн отменён");
            return;
        }
        PendingDealerPoint = target;
        var spawned = Enemies.SpawnEnemy(DealerFactory.Setup, target.Value, Quaternion.identity, false);
        if (spawned == null || spawned.Count == 0)
            PendingDealerPoint = null;
        Plugin.Log.LogInfo("DebugSpawn: дилер -> " + (spawned != null ? spawned.Count + " шт. у " + target : "НЕ СОЗДАН"));
    }
}
