// Stand-in only: builds the game's managers, player, HUD, prefabs (registered for Resources.Load) and scenes in code.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.UI;

internal static class GameBuild
{
    static Transform _holder;
    static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();

    internal static Transform Child(Transform parent, string name, Vector3 localPosition, params System.Type[] components)
    {
        var go = new GameObject(name, components.Where(t => t == typeof(RectTransform)).ToArray());
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        foreach (var type in components.Where(t => t != typeof(RectTransform)))
        {
            go.AddComponent(type);
        }
        return go.transform;
    }

    static void Layer(GameObject go, string layer)
    {
        var index = LayerMask.NameToLayer(layer);
        if (index >= 0)
        {
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = index;
            }
        }
    }

    // A box of the given size around its centre, with normals and uvs per face.
    static Mesh Box(string name, Vector3 size)
    {
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var triangles = new List<int>();
        var h = size * 0.5f;
        foreach (var n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
        {
            var u = n.y != 0f ? Vector3.right : Vector3.Cross(Vector3.up, n);
            var v = Vector3.Cross(n, u);
            var i = vertices.Count;
            foreach (var (a, b) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
            {
                vertices.Add(Vector3.Scale(n + u * a + v * b, h));
                normals.Add(n);
                uvs.Add(new Vector2((a + 1f) / 2f, (b + 1f) / 2f));
            }
            triangles.AddRange(new[] { i, i + 2, i + 1, i, i + 3, i + 2 });
        }
        var mesh = new Mesh { name = name };
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    static Material Material(string name, Color color)
    {
        if (!Materials.TryGetValue(name, out var material))
        {
            material = new Material(Shader.Find("Standard")) { name = name, color = color };
            Materials[name] = material;
        }
        return material;
    }

    // A visible box: mesh, renderer and (unless a trigger is wanted elsewhere) a box collider fitting it.
    static Transform MeshBox(Transform parent, string name, Vector3 position, Vector3 size, Material material, bool collider = true)
    {
        var t = Child(parent, name, position, typeof(MeshFilter), typeof(MeshRenderer));
        t.GetComponent<MeshFilter>().sharedMesh = Box(name, size);
        t.GetComponent<MeshRenderer>().sharedMaterial = material;
        if (collider)
        {
            t.gameObject.AddComponent<BoxCollider>().size = size;
        }
        return t;
    }

    static Sound Sound(string clip, float seconds = 0.3f, float volume = 0.5f)
    {
        var samples = Mathf.CeilToInt(44100 * seconds);
        var data = new float[samples];
        var random = new System.Random(clip.Length);
        for (var i = 0; i < samples; i++)
        {
            data[i] = 0.5f * Mathf.Exp(-6f * i / samples) * ((float)random.NextDouble() * 2f - 1f);
        }
        var audio = AudioClip.Create(clip, samples, 1, 44100, false);
        audio.SetData(data, 0);
        return new Sound { Sounds = new[] { audio }, Volume = volume };
    }

    static Transform Prefab(string path, params System.Type[] components)
    {
        if (_holder == null)
        {
            _holder = new GameObject("Game Prefabs").transform;
            _holder.gameObject.SetActive(false);
            Object.DontDestroyOnLoad(_holder.gameObject);
        }
        var root = Child(_holder, path.Substring(path.LastIndexOf('/') + 1), Vector3.zero, components);
        // Resources.Register exists only in this stub of Resources. Unity's Resources.Load reads
        // assets built from Resources folders and offers no way to register a scene object under a
        // path at run time.
        Resources.Register(path, root.gameObject);
        return root;
    }

    internal static void Managers()
    {
        // LayerMask.Define is a stub addition with no counterpart in Unity. There, layer names and
        // numbers are fixed in the project's tag manager, and LayerMask.NameToLayer returns -1 for
        // a name that is not set.
        LayerMask.Define(8, "Player");
        LayerMask.Define(9, "PhysGrabObject");
        LayerMask.Define(10, "Enemy");
        var managers = new GameObject("Game Managers");
        Object.DontDestroyOnLoad(managers);
        managers.AddComponent<GameManager>();
        managers.AddComponent<GameDirector>();
        managers.AddComponent<StatsManager>();
        var audio = managers.AddComponent<AudioManager>();
        (audio.SoundMasterGroup, audio.MusicMasterGroup, audio.TTSGroup) = (new AudioMixerGroup("Sound Master"), new AudioMixerGroup("Music Master"), new AudioMixerGroup("TTS"));
        var run = managers.AddComponent<RunManager>();
        var valuables = ScriptableObject.CreateInstance<LevelValuables>();
        valuables.name = "Valuables - Generic";
        foreach (var name in new[] { "Level - Depot", "Level - Archive" })
        {
            var level = ScriptableObject.CreateInstance<Level>();
            level.name = name;
            level.NarrativeName = name.Substring(8);
            level.ValuablePresets.Add(valuables);
            run.levels.Add(level);
        }
        run.levelShop = ScriptableObject.CreateInstance<Level>();
        run.levelShop.name = "Level - Shop";
        run.levelMainMenu = ScriptableObject.CreateInstance<Level>();
        run.levelMainMenu.name = "Level - Main Menu";
    }

    // The local player with its camera at the head, kept across scenes.
    internal static void Player()
    {
        var go = new GameObject("Player");
        go.SetActive(false);
        Object.DontDestroyOnLoad(go);
        var view = go.AddComponent<PhotonView>();
        PhotonNetwork.AllocateViewID(view);
        go.AddComponent<PlayerHealth>();
        go.AddComponent<PlayerVoiceChat>();
        var body = go.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;
        var capsule = go.AddComponent<CapsuleCollider>();
        (capsule.center, capsule.height, capsule.radius) = (new Vector3(0f, 0.9f, 0f), 1.8f, 0.35f);
        go.AddComponent<PlayerVisionTarget>().VisionTransform = Child(go.transform, "Vision Target", new Vector3(0f, 1.5f, 0f));
        Child(go.transform, "Tumble", Vector3.zero, typeof(PlayerTumble));
        var camera = Child(go.transform, "Main Camera", new Vector3(0f, 1.6f, 0f), typeof(Camera), typeof(AudioListener));
        camera.gameObject.tag = "MainCamera";
        camera.gameObject.AddComponent<CameraZoom>();
        var director = GameDirector.instance;
        director.CameraShake = camera.gameObject.AddComponent<CameraShake>();
        director.CameraImpact = camera.gameObject.AddComponent<CameraShake>();
        Child(camera, "Grabber", Vector3.zero, typeof(PhysGrabber));
        var avatar = go.AddComponent<PlayerAvatar>();
        avatar.localCameraTransform = camera;
        go.AddComponent<PlayerController>();
        Layer(go, "Player");
        camera.gameObject.layer = 0;
        go.SetActive(true);

        var effects = new GameObject("Post Processing", typeof(PostProcessing));
        Object.DontDestroyOnLoad(effects);
        var hud = new GameObject("Game Hud", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
        Object.DontDestroyOnLoad(hud);
        var info = hud.AddComponent<ItemInfoUI>();
        info.Text = Child(hud.transform, "Item Info", new Vector3(0f, -200f, 0f), typeof(RectTransform), typeof(TMPro.TextMeshProUGUI)).GetComponent<TMPro.TextMeshProUGUI>();
    }

    // A grabbable item with its asset, entered in the item dictionary.
    static Transform Item(string name, string itemName, SemiFunc.itemType type, float valueMin, float valueMax, Vector3 size, Color color, float mass)
    {
        var root = Prefab("Items/" + name, typeof(PhotonView), typeof(Rigidbody), typeof(PhysGrabObject), typeof(NotValuableObject),
            typeof(PhysGrabObjectImpactDetector), typeof(ItemAttributes), typeof(ItemToggle), typeof(ItemEquippable));
        root.GetComponent<Rigidbody>().mass = mass;
        MeshBox(root, "Mesh", Vector3.zero, size, Material(name, color));
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = name;
        item.itemName = itemName;
        item.itemType = type;
        item.value = ScriptableObject.CreateInstance<Value>();
        item.value.name = name + " Value";
        (item.value.valueMin, item.value.valueMax) = (valueMin, valueMax);
        item.prefab = new PrefabRef(name, "Items/" + name);
        root.GetComponent<ItemAttributes>().item = item;
        var audio = ScriptableObject.CreateInstance<PhysAudio>();
        audio.name = "Phys Audio Item";
        (audio.impactLight, audio.impactMedium, audio.impactHeavy) = (Sound("Item Impact Light"), Sound("Item Impact Medium"), Sound("Item Impact Heavy"));
        root.GetComponent<NotValuableObject>().audioPreset = audio;
        root.GetComponent<NotValuableObject>().durabilityPreset = ScriptableObject.CreateInstance<Durability>();
        Layer(root.gameObject, "PhysGrabObject");
        StatsManager.instance.itemDictionary[name] = item;
        return root;
    }

    static HurtCollider Hurt(Transform parent, Vector3 position, Vector3 size, int enemyDamage, float hitCooldown)
    {
        var t = Child(parent, "Hurt Collider", position, typeof(BoxCollider), typeof(HurtCollider));
        t.gameObject.SetActive(false);
        var box = t.GetComponent<BoxCollider>();
        (box.isTrigger, box.size) = (true, size);
        var hurt = t.GetComponent<HurtCollider>();
        (hurt.enemyDamage, hurt.playerDamage, hurt.hitCooldown) = (enemyDamage, enemyDamage, hitCooldown);
        return hurt;
    }

    static ItemBattery Battery(Transform root, int bars)
    {
        var battery = root.gameObject.AddComponent<ItemBattery>();
        battery.batteryBars = bars;
        battery.batteryVisualLogic = Child(root, "Battery Visuals", new Vector3(0f, 0.08f, -0.2f), typeof(BatteryVisualLogic)).GetComponent<BatteryVisualLogic>();
        battery.batteryVisualLogic.batteryBars = bars;
        battery.batteryVisualLogic.BatteryBarsSet();
        return battery;
    }

    static ItemGun Gun(Transform root, Vector3 muzzle)
    {
        var gun = root.gameObject.AddComponent<ItemGun>();
        gun.gunMuzzle = Child(root, "Muzzle", muzzle);
        (gun.soundShoot, gun.soundShootGlobal, gun.soundNoAmmoClick) = (Sound(root.name + " Shoot"), Sound(root.name + " Shoot Global", 1f, 0.2f), Sound("Gun No Ammo Click", 0.1f));
        return gun;
    }

    internal static void Prefabs()
    {
        var shotgun = Item("Item Gun Shotgun", "Shotgun", SemiFunc.itemType.gun, 1000f, 1500f, new Vector3(0.08f, 0.14f, 0.9f), new Color(0.3f, 0.2f, 0.1f), 2f);
        Battery(shotgun, 4);
        var gun = Gun(shotgun, new Vector3(0f, 0.03f, 0.48f));
        (gun.numberOfBullets, gun.gunRandomSpread, gun.shootCooldown, gun.batteryDrainFullBar, gun.batteryDrainFullBars, gun.gunRecoilForce)
            = (6, 3f, 1f, true, 1, 4f);
        var bullet = Prefab("Items/Bullets/Item Gun Shotgun Bullet", typeof(ItemGunBullet));
        bullet.GetComponent<ItemGunBullet>().hurtCollider = Hurt(bullet, Vector3.zero, Vector3.one * 0.2f, 10, 1f);
        gun.bulletPrefab = bullet.gameObject;
        var flash = Prefab("Items/Effects/Muzzle Flash", typeof(ItemGunMuzzleFlash));
        Child(flash, "Flash Particles", Vector3.zero, typeof(ParticleSystem));
        gun.muzzleFlashPrefab = flash.gameObject;

        var laser = Item("Item Gun Laser", "Laser Gun", SemiFunc.itemType.gun, 1500f, 2000f, new Vector3(0.1f, 0.16f, 0.7f), new Color(0.2f, 0.4f, 0.8f), 2f);
        Battery(laser, 6);
        var laserGun = Gun(laser, new Vector3(0f, 0.03f, 0.38f));
        (laserGun.numberOfBullets, laserGun.batteryDrain) = (0, 10f);
        var semi = Child(laser, "Semi Laser", Vector3.zero, typeof(SemiLaser));
        semi.GetComponent<SemiLaser>().hurtCollider = Hurt(semi, Vector3.zero, Vector3.one * 0.3f, 5, 0.25f);
        laser.gameObject.AddComponent<ItemGunLaser>().semiLaser = semi.GetComponent<SemiLaser>();

        var sword = Item("Item Melee Sword", "Sword", SemiFunc.itemType.melee, 800f, 1100f, new Vector3(0.06f, 0.06f, 1f), new Color(0.7f, 0.7f, 0.75f), 1.5f);
        var melee = sword.gameObject.AddComponent<ItemMelee>();
        (melee.hurtCollider, melee.soundSwing) = (Hurt(sword, new Vector3(0f, 0f, 0.6f), new Vector3(0.6f, 0.6f, 1.4f), 40, 1f), Sound("Sword Swing"));

        var pack = Item("Item Health Pack Small", "Small Health Pack", SemiFunc.itemType.healthPack, 500f, 700f, new Vector3(0.25f, 0.12f, 0.2f), new Color(0.9f, 0.9f, 0.9f), 0.5f);
        var health = pack.gameObject.AddComponent<ItemHealthPack>();
        (health.soundUse, health.soundReject) = (Sound("Health Pack Use"), Sound("Health Pack Reject"));
        Child(pack, "Heal Effects", new Vector3(0f, 0.2f, 0f), typeof(ParticleSystem)).gameObject.SetActive(false);
        Child(pack, "Reject Effect", new Vector3(0f, 0.2f, 0f), typeof(ParticleSystem)).gameObject.SetActive(false);
        Child(pack, "Light", new Vector3(0f, 0.1f, 0f), typeof(Light));
        // At run time, Unity's UnityEvent offers AddListener, which the inspector does not show as
        // persistent. Persistent listeners are added by the editor-only
        // UnityEventTools.AddPersistentListener, which takes a delegate rather than a target and a
        // method name as here.
        pack.GetComponent<ItemToggle>().onToggle.AddPersistentListener(health, nameof(ItemHealthPack.OnToggle));

        Valuable("Valuables/01 Tiny/Valuable Arctic Keycard", ValuableVolume.Type.Tiny, 200f, 600f, 0.5f, new Vector3(0.09f, 0.005f, 0.055f), new Color(0.3f, 0.6f, 0.9f), "Plastic");
        Valuable("Valuables/03 Medium/Valuable Globe", ValuableVolume.Type.Medium, 1500f, 3000f, 2f, new Vector3(0.4f, 0.5f, 0.4f), new Color(0.2f, 0.5f, 0.3f), "Wood");

        var tts = Prefab("TTS", typeof(AudioSource));
        tts.GetComponent<AudioSource>().outputAudioMixerGroup = AudioManager.instance.TTSGroup;
        tts.GetComponent<AudioSource>().playOnAwake = false;
    }

    static void Valuable(string path, ValuableVolume.Type volume, float valueMin, float valueMax, float mass, Vector3 size, Color color, string material)
    {
        var root = Prefab(path, typeof(PhotonView), typeof(Rigidbody), typeof(PhysGrabObject), typeof(ValuableObject), typeof(PhysGrabObjectImpactDetector));
        var valuable = root.GetComponent<ValuableObject>();
        valuable.volumeType = volume;
        valuable.valuePreset = ScriptableObject.CreateInstance<Value>();
        valuable.valuePreset.name = "Value " + volume;
        (valuable.valuePreset.valueMin, valuable.valuePreset.valueMax) = (valueMin, valueMax);
        valuable.physAttributePreset = ScriptableObject.CreateInstance<PhysAttribute>();
        valuable.physAttributePreset.name = "Phys Object " + volume;
        valuable.physAttributePreset.mass = mass;
        valuable.durabilityPreset = ScriptableObject.CreateInstance<Durability>();
        valuable.durabilityPreset.name = "Durability " + volume;
        valuable.audioPreset = ScriptableObject.CreateInstance<PhysAudio>();
        valuable.audioPreset.name = "Phys Audio " + material;
        var audio = valuable.audioPreset;
        (audio.impactLight, audio.impactMedium, audio.impactHeavy) = (Sound(material + " Impact Light"), Sound(material + " Impact Medium"), Sound(material + " Impact Heavy"));
        (audio.breakLight, audio.breakMedium, audio.breakHeavy, audio.destroy) = (Sound(material + " Break Light"), Sound(material + " Break Medium"), Sound(material + " Break Heavy"), Sound(material + " Destroy", 0.8f));
        root.GetComponent<Rigidbody>().mass = mass;
        var name = root.name.Replace("Valuable ", "");
        MeshBox(Child(root, "Object", Vector3.zero), "Mesh", Vector3.zero, size, Material(name, color));
        Layer(root.gameObject, "PhysGrabObject");
        var prefabRef = new PrefabRef(root.name, path);
        foreach (var preset in RunManager.instance.levels.SelectMany(l => l.ValuablePresets).Distinct())
        {
            preset.For(volume).Add(prefabRef);
        }
    }

    // The scene's ground, and in a run the truck (safety spawn point, floor, charger) with the player at it.
    internal static void Scene(Level level, bool run)
    {
        new GameObject("Level Generator").AddComponent<LevelGenerator>().Level = level;
        var player = PlayerAvatar.instance;
        if (!run)
        {
            new GameObject("Menu", typeof(MenuManager), typeof(MenuPageMain));
            Place(player.transform, Vector3.zero);
            return;
        }
        var floor = new GameObject("Level Floor", typeof(BoxCollider));
        (floor.GetComponent<BoxCollider>().center, floor.GetComponent<BoxCollider>().size) = (new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f));
        var truck = new GameObject("Truck").transform;
        MeshBox(truck, "Truck Floor", new Vector3(0f, 0.025f, 0f), new Vector3(3f, 0.05f, 5f), Material("Truck", new Color(0.4f, 0.4f, 0.4f)));
        Child(truck, "Truck Safety Spawn Point", new Vector3(0f, 0.05f, 0f), typeof(TruckSafetySpawnPoint));
        Child(truck, "Charging Station", new Vector3(1.2f, 0.5f, -2f), typeof(ChargingStation));
        Place(player.transform, new Vector3(0f, 0.05f, -1.5f));
    }

    internal static void Place(Transform player, Vector3 position)
    {
        player.SetPositionAndRotation(position, Quaternion.identity);
        var camera = PlayerAvatar.instance.localCameraTransform;
        camera.localRotation = Quaternion.identity;
        Physics.SyncTransforms();
    }
}
