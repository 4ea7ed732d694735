// Stand-in only: the host program's handle on the game: start, the game's commands, and finding objects by name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

public static class HostGame
{
    const float ThrowSpeed = 8f;
    static int _levelIndex;

    public static string Help => string.Join("\n",
        "load menu|shop|level        main menu; a run scene that is not a level; a new generated level",
        "multiplayer <players>       from here on the run is a room you host, with the others remote",
        "join                        one more player enters the room",
        "spawn <name> [x y z]        an item (asset name or itemName), a valuable (prefab name) or an enemy (setup name)",
        "move <x y z>                puts the player there",
        "look <object | x y z>       turns the player and camera toward it",
        "walk <x z> <seconds> [sprint]   walks (or sprints, using energy) in that direction for that long",
        "grab <object>, drop         holds an object in front of the camera, lets it go",
        "press interact|grab|use [seconds]   that input for one frame, or held that long",
        "impact <valuable> <object>  the valuable, thrown, hits the object",
        "charge <item> [from <item>] the truck's charger fills its battery, or the other item donates its charge",
        "stun <enemy> <seconds>      stuns an enemy",
        "hurt <hp>                   something hurts the player (to see a heal)");

    public static void Start()
    {
        GameBuild.Managers();
        GameBuild.Player();
        GameBuild.Prefabs();
        EnemyWorld.BuildPrefabs();
        LoadScene(RunManager.instance.levelMainMenu);
    }

    // A scene change: everything not kept is unloaded and the scene of the level is built.
    public static void LoadScene(Level level)
    {
        var run = RunManager.instance;
        var newRun = run.levelCurrent == null || run.levelCurrent == run.levelMainMenu;
        PlayerAvatar.instance.physGrabber.ReleaseObject();
        HostInput.Walk = Vector3.zero;
        EngineHost.UnloadScene();
        run.levelCurrent = level;
        var inRun = level != run.levelMainMenu;
        if (inRun && newRun)
        {
            StatsManager.instance.RunStartStats();
        }
        if (PlayerAvatar.instance.deadSet)
        {
            PlayerAvatar.instance.Revive();
        }
        GameBuild.Scene(level, inRun);
        if (inRun && !newRun)
        {
            RespawnItems();
        }
        if (run.levels.Contains(level))
        {
            EnemyWorld.OnLevelLoaded();
        }
        LevelGenerator.Instance.Generated = true;
        Say($"loaded {level.name}");
    }

    // Between levels the game spawns every item the run still owns in the truck, under its instance name.
    static void RespawnItems()
    {
        var spawn = TruckSafetySpawnPoint.instance.transform;
        var i = 0;
        foreach (var entry in StatsManager.instance.item.ToList())
        {
            if (!StatsManager.instance.itemDictionary.TryGetValue(entry.Value, out var item) || item.prefab == null)
            {
                continue;
            }
            var position = spawn.position + spawn.rotation * new Vector3((i % 3 - 1) * 0.7f, 0.3f, 1f + i / 3 * 0.7f);
            i++;
            GameObject go;
            if (SemiFunc.IsMultiplayer())
            {
                go = PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath, position, spawn.rotation);
            }
            else
            {
                go = Object.Instantiate(item.prefab.Prefab, position, spawn.rotation);
                foreach (var view in go.GetComponentsInChildren<PhotonView>(true))
                {
                    PhotonNetwork.AllocateRoomViewID(view);
                }
            }
            go.GetComponent<ItemAttributes>().instanceName = entry.Key;
            Say($"in the truck: {go.name} ({entry.Key})");
        }
    }

    public static bool Run(string verb, string[] args)
    {
        switch (verb)
        {
            case "load":
                Load(Arg(args, 0, "load menu|shop|level"));
                return true;
            case "multiplayer":
                var players = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 2;
                GameManager.instance.SetGameMode(1);
                PhotonNetwork.HostRoom(Mathf.Max(1, players));
                Say($"multiplayer: a room of {PhotonNetwork.CurrentRoom.PlayerCount} players; you host it as actor {PhotonNetwork.LocalPlayer.ActorNumber}");
                return true;
            case "join":
                if (!PhotonNetwork.InRoom)
                {
                    throw new ArgumentException("join needs a room: use multiplayer first");
                }
                var joined = PhotonNetwork.AddRemotePlayer();
                Say($"{joined.NickName} joined as actor {joined.ActorNumber}");
                return true;
            case "spawn":
                Spawn(args);
                return true;
            case "move":
                var to = Vector(args, 0);
                GameBuild.Place(PlayerAvatar.instance.transform, to);
                Say($"player at {V(to)}");
                return true;
            case "look":
                Look(args);
                return true;
            case "walk":
                Walk(args);
                return true;
            case "grab":
                var target = Need(string.Join(" ", args)).GetComponentInParent<PhysGrabObject>() ?? throw new ArgumentException(string.Join(" ", args) + " cannot be grabbed");
                PlayerAvatar.instance.physGrabber.GrabStart(target);
                Say($"holding {target.name}");
                return true;
            case "drop":
                var held = PlayerAvatar.instance.physGrabber.grabbedPhysGrabObject;
                PlayerAvatar.instance.physGrabber.ReleaseObject();
                Say(held != null ? $"dropped {held.name}" : "nothing held");
                return true;
            case "press":
                Press(args);
                return true;
            case "impact":
                Impact(args);
                return true;
            case "charge":
                Charge(args);
                return true;
            case "hurt":
                var health = PlayerAvatar.instance.playerHealth;
                health.Hurt(int.Parse(Arg(args, 0, "hurt <hp>"), CultureInfo.InvariantCulture), false);
                Say($"player health {health.health}/{health.maxHealth}");
                return true;
            default:
                return EnemyWorld.Run(verb, args);
        }
    }

    public static GameObject Find(string name)
    {
        var player = PlayerAvatar.instance;
        switch (name)
        {
            case "player":
                return player != null ? player.gameObject : null;
            case "held":
                var held = player != null ? player.physGrabber.grabbedPhysGrabObject : null;
                return held != null ? held.gameObject : null;
            case "camera":
                return Camera.main != null ? Camera.main.gameObject : null;
        }
        var index = 1;
        var hash = name.LastIndexOf('#');
        if (hash > 0 && int.TryParse(name.Substring(hash + 1), out var n))
        {
            (index, name) = (n, name.Substring(0, hash));
        }
        var live = EngineHost.RootObjects.SelectMany(root => root.GetComponentsInChildren<Transform>(true)).Select(t => t.gameObject).Where(go => go.activeInHierarchy).ToList();
        var matches = live.Where(go => go.name == name).ToList();
        if (matches.Count == 0)
        {
            matches = live.Where(go => go.name.Replace("(Clone)", "") == name).ToList();
        }
        if (matches.Count == 0 && name.IndexOf('/') > 0)
        {
            // "object/child/…": a child found by its path under the named object.
            var slash = name.IndexOf('/');
            var parent = Find(name.Substring(0, slash));
            var child = parent != null ? parent.transform.Find(name.Substring(slash + 1)) : null;
            return child != null && index == 1 ? child.gameObject : null;
        }
        return index >= 1 && index <= matches.Count ? matches[index - 1] : null;
    }

    // An item asset by its asset name or its itemName.
    public static Item FindItem(string name) =>
        StatsManager.instance.itemDictionary.Values.FirstOrDefault(i => i.name == name)
        ?? StatsManager.instance.itemDictionary.Values.FirstOrDefault(i => string.Equals(i.itemName, name, StringComparison.OrdinalIgnoreCase));

    static void Load(string what)
    {
        var run = RunManager.instance;
        switch (what)
        {
            case "menu":
                LoadScene(run.levelMainMenu);
                break;
            case "shop":
                LoadScene(run.levelShop);
                break;
            case "level":
                LoadScene(run.levels[_levelIndex++ % run.levels.Count]);
                break;
            default:
                throw new ArgumentException("load menu|shop|level");
        }
    }

    // Through REPOLib's spawn functions, as a mod's spawn would go.
    static void Spawn(string[] args)
    {
        var hasPosition = TryVector(args, args.Length - 3, out var position);
        var name = string.Join(" ", hasPosition ? args.Take(args.Length - 3) : args);
        if (name.Length == 0)
        {
            throw new ArgumentException("spawn <name> [x y z]");
        }
        var player = PlayerAvatar.instance.transform;
        var item = FindItem(name);
        if (item != null)
        {
            SpawnedAt((GameObject)Repo("Items", "SpawnItem", item, hasPosition ? position : player.position + player.forward * 1.5f + Vector3.up * 0.5f, Quaternion.identity));
            return;
        }
        var valuables = (IEnumerable<PrefabRef>)Repo("Valuables", "get_AllValuables");
        var valuable = valuables.FirstOrDefault(v => v.PrefabName == name || v.ResourcePath == name);
        if (valuable != null)
        {
            SpawnedAt((GameObject)Repo("Valuables", "SpawnValuable", valuable, hasPosition ? position : player.position + player.forward * 1.5f + Vector3.up * 0.5f, Quaternion.identity));
            return;
        }
        var director = EnemyDirector.instance;
        var setup = director.enemiesDifficulty1.Concat(director.enemiesDifficulty2).Concat(director.enemiesDifficulty3)
            .FirstOrDefault(s => s.name == name || s.name == "Enemy - " + name || s.spawnObjects.Any(p => p.PrefabName == name));
        if (setup == null)
        {
            throw new ArgumentException($"no item, valuable or enemy named {name}");
        }
        var at = hasPosition ? position : player.position + player.forward * 4f;
        var parents = (List<EnemyParent>)Repo("Enemies", "SpawnEnemy", setup, at, Quaternion.LookRotation(-player.forward), false);
        if (parents == null || parents.Count == 0)
        {
            throw new InvalidOperationException($"{name} did not spawn");
        }
        foreach (var parent in parents)
        {
            Say($"spawned {parent.name} at {V(parent.Enemy.transform.position)}");
        }
    }

    static void SpawnedAt(GameObject go)
    {
        if (go == null)
        {
            throw new InvalidOperationException("nothing spawned");
        }
        Say($"spawned {go.name} at {V(go.transform.position)}");
    }

    static object Repo(string module, string member, params object[] args)
    {
        var type = Type.GetType("REPOLib.Modules." + module + ", BepInEx") ?? throw new InvalidOperationException("REPOLib is not installed");
        var method = type.GetMethods(BindingFlags.Public | BindingFlags.Static).First(m => m.Name == member && m.GetParameters().Length == args.Length);
        try
        {
            return method.Invoke(null, args);
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            throw e.InnerException;
        }
    }

    static void Look(string[] args)
    {
        string what;
        Vector3 point;
        if (TryVector(args, 0, out point) && args.Length == 3)
        {
            what = V(point);
        }
        else
        {
            what = string.Join(" ", args);
            point = Center(Need(what));
        }
        var player = PlayerAvatar.instance;
        var camera = player.localCameraTransform;
        var flat = point - player.transform.position;
        flat.y = 0f;
        if (flat.sqrMagnitude > 1e-6f)
        {
            player.transform.rotation = Quaternion.LookRotation(flat);
        }
        var offset = point - camera.position;
        var pitch = -Mathf.Atan2(offset.y, new Vector2(offset.x, offset.z).magnitude) * Mathf.Rad2Deg;
        camera.localRotation = Quaternion.Euler(pitch, 0f, 0f);
        Physics.SyncTransforms();
        Say($"looking at {what} {V(point)}, {Vector3.Distance(camera.position, point).ToString("0.0", CultureInfo.InvariantCulture)} m away");
    }

    // The middle of an object's solid colliders, else its position.
    static Vector3 Center(GameObject go)
    {
        var colliders = go.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger).ToList();
        if (colliders.Count == 0)
        {
            return go.transform.position;
        }
        var bounds = colliders[0].bounds;
        foreach (var c in colliders.Skip(1))
        {
            bounds.Encapsulate(c.bounds);
        }
        return bounds.center;
    }

    static void Walk(string[] args)
    {
        if (args.Length != 3 && (args.Length != 4 || args[3] != "sprint"))
        {
            throw new ArgumentException("walk <x z> <seconds> [sprint]");
        }
        HostInput.Walk = new Vector3(Num(args[0]), 0f, Num(args[1]));
        HostInput.Sprint = args.Length == 4;
        try
        {
            EngineHost.Advance(Num(args[2]));
        }
        finally
        {
            HostInput.Walk = Vector3.zero;
            HostInput.Sprint = false;
        }
        Say($"walked to {V(PlayerAvatar.instance.transform.position)}");
    }

    static void Press(string[] args)
    {
        var key = Arg(args, 0, "press interact|grab|use [seconds]") switch
        {
            "interact" => InputKey.Interact,
            "grab" => InputKey.Grab,
            "use" => InputKey.Use,
            _ => throw new ArgumentException("press interact|grab|use [seconds]"),
        };
        HostInput.Press(key);
        if (args.Length < 2)
        {
            Say($"press {args[0]}");
            return;
        }
        HostInput.Hold(key, true);
        try
        {
            EngineHost.Advance(Num(args[1]));
        }
        finally
        {
            HostInput.Hold(key, false);
        }
        Say($"held {args[0]} for {args[1]} s");
    }

    // The valuable flies into the object at throwing speed: its impact detector handles the collision.
    static void Impact(string[] args)
    {
        for (var split = 1; split < args.Length; split++)
        {
            var thrown = Find(string.Join(" ", args.Take(split)));
            var hit = Find(string.Join(" ", args.Skip(split)));
            if (thrown == null || hit == null)
            {
                continue;
            }
            var detector = thrown.GetComponentInParent<PhysGrabObjectImpactDetector>() ?? throw new ArgumentException(thrown.name + " has no impact detector");
            var collider = hit.GetComponentsInChildren<Collider>().FirstOrDefault(c => c.enabled && !c.isTrigger) ?? throw new ArgumentException(hit.name + " has no collider");
            var point = collider.ClosestPoint(detector.transform.position);
            var direction = collider.bounds.center - detector.transform.position;
            var velocity = (direction.sqrMagnitude > 1e-6f ? direction.normalized : Camera.main.transform.forward) * ThrowSpeed;
            Say($"{detector.name} hits {hit.name} at {ThrowSpeed} m/s");
            var collision = new Collision(collider, velocity, point, -velocity.normalized, thrown.GetComponentInChildren<Collider>());
            typeof(PhysGrabObjectImpactDetector).GetMethod("OnCollisionStay", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(detector, new object[] { collision });
            return;
        }
        throw new ArgumentException("impact <valuable> <object>");
    }

    static void Charge(string[] args)
    {
        var from = Array.IndexOf(args, "from");
        var target = Battery(string.Join(" ", from < 0 ? args : args.Take(from)));
        if (from >= 0)
        {
            var donor = Battery(string.Join(" ", args.Skip(from + 1)));
            var given = donor.TransferCharge(target, donor.batteryLife);
            Say($"{donor.name} gave {given.ToString("0", CultureInfo.InvariantCulture)}% to {target.name}: now {target.batteryLife.ToString("0", CultureInfo.InvariantCulture)}% ({target.batteryLifeInt}/{target.batteryBars} bars), {donor.name} {donor.batteryLife.ToString("0", CultureInfo.InvariantCulture)}%");
            return;
        }
        var charger = ChargingStation.instance;
        if (charger == null)
        {
            throw new InvalidOperationException("no charger here: load shop or level");
        }
        charger.charging.Add(target);
        Say($"charging {target.name} from {target.batteryLife.ToString("0", CultureInfo.InvariantCulture)}%");
    }

    static ItemBattery Battery(string name) =>
        Need(name).GetComponentInParent<ItemBattery>() ?? throw new ArgumentException(name + " has no battery");

    static GameObject Need(string name) => Find(name) ?? throw new ArgumentException("no object " + name);

    static string Arg(string[] args, int index, string usage) => index < args.Length ? args[index] : throw new ArgumentException(usage);

    static float Num(string s) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : throw new ArgumentException("not a number: " + s);

    static bool TryVector(string[] args, int start, out Vector3 v)
    {
        v = default;
        if (start < 0 || args.Length < start + 3)
        {
            return false;
        }
        var ok = float.TryParse(args[start], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            & float.TryParse(args[start + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
            & float.TryParse(args[start + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z);
        v = new Vector3(x, y, z);
        return ok;
    }

    static Vector3 Vector(string[] args, int start) => TryVector(args, start, out var v) ? v : throw new ArgumentException("expected x y z");

    static string V(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", v.x, v.y, v.z);

    static void Say(string text) => EngineHost.Output("[host] " + text);
}
