// Stand-in for REPOLib's REPOLib.Modules: registering network prefabs, items, valuables and enemies, spawning them, networked events.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Objects.Sdk;
using UnityEngine;
using Object = UnityEngine.Object;

namespace REPOLib.Modules;

public static class NetworkPrefabs
{
    static readonly Dictionary<string, GameObject> All = new Dictionary<string, GameObject>();

    public static IReadOnlyDictionary<string, GameObject> Prefabs => All;

    // The prefab joins Photon's prefab pool under its id, so a room can instantiate it.
    public static PrefabRef RegisterNetworkPrefab(string prefabId, GameObject prefab)
    {
        if (prefab == null || All.ContainsKey(prefabId))
        {
            Debug.LogError($"[REPOLib] Failed to register network prefab \"{prefabId}\": " + (prefab == null ? "prefab is null" : "already registered"));
            return null;
        }
        All[prefabId] = prefab;
        if (PhotonNetwork.PrefabPool is DefaultPool pool)
        {
            pool.ResourceCache[prefabId] = prefab;
        }
        return new PrefabRef(prefab.name, prefabId);
    }

    // In a room the host instantiates it for everyone; offline it is a local copy. Either way its views get ids.
    public static GameObject SpawnNetworkPrefab(PrefabRef prefabRef, Vector3 position, Quaternion rotation)
    {
        if (prefabRef == null || !SemiFunc.IsMasterClientOrSingleplayer())
        {
            return null;
        }
        if (SemiFunc.IsMultiplayer())
        {
            return PhotonNetwork.InstantiateRoomObject(prefabRef.ResourcePath, position, rotation);
        }
        var prefab = prefabRef.Prefab;
        if (prefab == null)
        {
            Debug.LogError($"[REPOLib] Failed to spawn \"{prefabRef.ResourcePath}\": no such prefab");
            return null;
        }
        var go = Object.Instantiate(prefab, position, rotation);
        AllocateViews(go);
        return go;
    }

    internal static void AllocateViews(GameObject go)
    {
        foreach (var view in go.GetComponentsInChildren<PhotonView>(true))
        {
            if (view.ViewID == 0)
            {
                PhotonNetwork.AllocateRoomViewID(view);
            }
        }
    }
}

public static class Items
{
    static readonly List<Item> Registered = new List<Item>();

    public static IReadOnlyList<Item> RegisteredItems => Registered;

    public static PrefabRef RegisterItem(ItemAttributes itemAttributes)
    {
        var item = itemAttributes != null ? itemAttributes.item : null;
        if (item == null || StatsManager.instance == null || StatsManager.instance.itemDictionary.ContainsKey(item.name))
        {
            Debug.LogError("[REPOLib] Failed to register item: " + (item == null ? "no item" : StatsManager.instance == null ? "no StatsManager" : item.name + " already registered"));
            return null;
        }
        var prefabRef = NetworkPrefabs.RegisterNetworkPrefab("Items/" + itemAttributes.gameObject.name, itemAttributes.gameObject);
        if (prefabRef == null)
        {
            return null;
        }
        item.prefab = prefabRef;
        StatsManager.instance.itemDictionary[item.name] = item;
        Registered.Add(item);
        return prefabRef;
    }

    public static GameObject SpawnItem(Item item, Vector3 position, Quaternion rotation) =>
        item == null ? null : NetworkPrefabs.SpawnNetworkPrefab(item.prefab, position, rotation);
}

public static class Valuables
{
    static readonly List<PrefabRef> Registered = new List<PrefabRef>();

    public static IReadOnlyList<PrefabRef> RegisteredValuables => Registered;

    // Every valuable any level can spawn, the game's first.
    public static IReadOnlyList<PrefabRef> AllValuables =>
        RunManager.instance == null ? Registered : RunManager.instance.levels
            .SelectMany(level => level.ValuablePresets)
            .SelectMany(preset => new[] { preset.tiny, preset.small, preset.medium, preset.big, preset.wide, preset.tall, preset.veryTall }.SelectMany(list => list))
            .Concat(Registered).GroupBy(r => r.ResourcePath).Select(g => g.First()).ToList();

    // Joins every level's valuable list of its volume type.
    public static PrefabRef RegisterValuable(GameObject prefab)
    {
        var valuable = prefab != null ? prefab.GetComponent<ValuableObject>() : null;
        if (valuable == null)
        {
            Debug.LogError("[REPOLib] Failed to register valuable: no ValuableObject on " + (prefab != null ? prefab.name : "null"));
            return null;
        }
        var prefabRef = NetworkPrefabs.RegisterNetworkPrefab("Valuables/" + prefab.name, prefab);
        if (prefabRef == null)
        {
            return null;
        }
        foreach (var preset in RunManager.instance.levels.SelectMany(level => level.ValuablePresets).Distinct())
        {
            preset.For(valuable.volumeType).Add(prefabRef);
        }
        Registered.Add(prefabRef);
        return prefabRef;
    }

    public static PrefabRef RegisterValuable(ValuableObject valuableObject) => RegisterValuable(valuableObject != null ? valuableObject.gameObject : null);

    public static GameObject SpawnValuable(PrefabRef prefabRef, Vector3 position, Quaternion rotation) =>
        NetworkPrefabs.SpawnNetworkPrefab(prefabRef, position, rotation);
}

public static class Enemies
{
    static readonly List<EnemySetup> Registered = new List<EnemySetup>();

    public static IReadOnlyList<EnemySetup> RegisteredEnemies => Registered;

    // The spawn objects become network prefabs of the setup, which joins the director's first difficulty list.
    public static void RegisterEnemy(EnemyContent enemyContent)
    {
        var setup = enemyContent != null ? enemyContent.Setup : null;
        if (setup == null || EnemyDirector.instance == null || enemyContent.SpawnObjects.Count == 0)
        {
            Debug.LogError("[REPOLib] Failed to register enemy: " + (setup == null ? "no setup" : EnemyDirector.instance == null ? "no EnemyDirector" : "no spawn objects"));
            return;
        }
        setup.spawnObjects ??= new List<PrefabRef>();
        foreach (var prefab in enemyContent.SpawnObjects)
        {
            var prefabRef = NetworkPrefabs.RegisterNetworkPrefab("Enemies/" + prefab.name, prefab);
            if (prefabRef != null)
            {
                setup.spawnObjects.Add(prefabRef);
            }
        }
        EnemyDirector.instance.enemiesDifficulty1.Add(setup);
        Registered.Add(setup);
    }

    // Instantiates the setup's objects at the position as the game does, gives their views ids, and spawns them now unless asked not to.
    public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned = true)
    {
        if (enemySetup == null || !SemiFunc.IsMasterClientOrSingleplayer())
        {
            return null;
        }
        var parents = EnemyWorld.Spawn(enemySetup, position, rotation, true);
        foreach (var parent in parents)
        {
            NetworkPrefabs.AllocateViews(parent.gameObject);
            if (!spawnDespawned)
            {
                parent.Spawn();
            }
        }
        return parents;
    }
}

public static class NetworkingEvents
{
    public static readonly RaiseEventOptions RaiseAll = new RaiseEventOptions { Receivers = ReceiverGroup.All };
    public static readonly RaiseEventOptions RaiseOthers = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
    public static readonly RaiseEventOptions RaiseMasterClient = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };
}

// An event by name: raised here, it reaches this player's handler when the receivers include them and is printed for remote ones.
public class NetworkedEvent
{
    static byte _nextCode = 1;
    static readonly Dictionary<string, NetworkedEvent> ByName = new Dictionary<string, NetworkedEvent>();
    public string Name { get; }
    public byte EventCode { get; }
    readonly Action<EventData> _eventAction;

    public NetworkedEvent(string name, Action<EventData> eventAction)
    {
        Name = name;
        EventCode = _nextCode++;
        _eventAction = eventAction;
        ByName[name] = this;
    }

    // Stand-in only: a remote player in the room raises the named event with this content, and it reaches this player's handler.
    public static void ReceiveFromRemote(string name, object content)
    {
        var sender = PhotonNetwork.PlayerListOthers.FirstOrDefault() ?? throw new InvalidOperationException("no remote player: use multiplayer first");
        var e = ByName.TryGetValue(name, out var found) ? found : throw new ArgumentException("no networked event " + name);
        e._eventAction?.Invoke(new EventData { Code = e.EventCode, Sender = sender.ActorNumber, CustomData = content });
    }

    public void RaiseEvent(object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
    {
        var local = PhotonNetwork.LocalPlayer.ActorNumber;
        var targets = raiseEventOptions.TargetActors;
        var toLocal = targets != null ? targets.Contains(local) : raiseEventOptions.Receivers != ReceiverGroup.Others;
        var toRemote = PhotonNetwork.HasRemotePlayers && (targets != null ? targets.Any(a => a != local) : raiseEventOptions.Receivers != ReceiverGroup.MasterClient);
        // Nothing goes over the network in this stub. Remote receivers only get a printed line,
        // and the local handler is called directly, whereas REPOLib passes the event to
        // PhotonNetwork.RaiseEvent.
        if (SemiFunc.IsMultiplayer() && toRemote)
        {
            var to = targets != null ? "Players " + string.Join(", ", targets) : raiseEventOptions.Receivers.ToString();
            EngineHost.Output($"[event] {Name} → {to}: {PhotonNetwork.Describe(eventContent)}");
        }
        if (toLocal)
        {
            _eventAction?.Invoke(new EventData { Code = EventCode, Sender = local, CustomData = eventContent });
        }
    }
}
