using BepInEx.Configuration;
using BuckshotRoulette.Core;
using BuckshotRoulette.Dealer;
using BuckshotRoulette.Shells;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using System.Collections.Generic;
using UnityEngine;

namespace BuckshotRoulette.Items;

/// <summary>
/// The Dealer's shotgun: a copy of the vanilla shotgun with its own model, half the price,
/// one shell per battery bar and the shot damage spread over the pellets.
/// </summary>
internal static class BuckshotShotgun
{
    private const string TemplatePath = "Items/Item Gun Shotgun";
    private const string ItemName = "Item Gun Buckshot";
    private const int ShotDamage = 100;
    private const float SawCut = 0.2f;

    public static Item Item { get; private set; }

    public static void Register(Transform holder)
    {
        var template = Resources.Load<GameObject>(TemplatePath);
        if (template == null)
        {
            Plugin.Log.LogError($"Шаблон дробовика не найден: {TemplatePath}");
            return;
        }

        var gunObject = Object.Instantiate(template, holder);
        gunObject.name = ItemName;

        var attributes = gunObject.GetComponent<ItemAttributes>();
        // The item asset is copied so the vanilla shotgun's item is not changed. The value asset
        // and the bullet prefab below are copied for the same reason.
        var item = Object.Instantiate(attributes.item);
        item.name = ItemName;
        item.itemName = Texts.T("Дробовик дилера", "Dealer's Shotgun");
        item.itemNameLocalized = null;

        // Half the vanilla price.
        var value = Object.Instantiate(item.value);
        value.name = "Item Gun Buckshot Value";
        // For example, a vanilla range of 1000..2000 becomes 500..1000.
        value.valueMin /= 2f;
        value.valueMax /= 2f;
        item.value = value;
        attributes.item = item;

        var gun = gunObject.GetComponent<ItemGun>();
        SwapModel(gunObject, gun.gunMuzzle);
        gunObject.AddComponent<BuckshotShells>();

        // One battery bar is one shell.
        Plugin.Log.LogInfo($"Дробовик: ванильная батарея {gunObject.GetComponent<ItemBattery>().batteryBars} полос, " +
            $"расход {(gun.batteryDrainFullBar ? gun.batteryDrainFullBars + " полос" : gun.batteryDrain + " энергии")} на выстрел");
        // Every shot drains exactly one whole bar.
        gun.batteryDrainFullBar = true;
        gun.batteryDrainFullBars = 1;

        // The pellets stay; the total shot damage is spread across them.
        var bullet = Object.Instantiate(gun.bulletPrefab, holder);
        bullet.name = "Buckshot Bullet";
        var hurt = bullet.GetComponentInChildren<HurtCollider>(true);
        // Rounds up, so the total can exceed ShotDamage. For example, 8 pellets give ceil(12.5) =
        // 13 each, 104 in all. Max(1, …) keeps a zero pellet count from dividing by zero.
        int pelletDamage = Mathf.CeilToInt(ShotDamage / (float)Mathf.Max(1, gun.numberOfBullets));
        Plugin.Log.LogInfo($"Дробовик: ванильный — дробин {gun.numberOfBullets}, урон дробины {hurt.enemyDamage}, " +
            $"цена {value.valueMin}..{value.valueMax}; наш урон дробины {pelletDamage}");
        hurt.enemyDamage = pelletDamage;
        gun.bulletPrefab = bullet;

        if (REPOLib.Modules.Items.RegisterItem(attributes) == null)
        {
            Plugin.Log.LogError("Дробовик не зарегистрирован");
            return;
        }

        // Item stays null if the template is missing or registration fails.
        Item = item;
        Plugin.Log.LogInfo($"Предмет зарегистрирован: {ItemName}");
    }

    /// <summary>
    /// Hides the vanilla gun meshes and puts our model in their place, scaled to the vanilla
    /// length. Also prepares the sawed-off barrel mesh, the cut-off tip and the shorter muzzle spot.
    /// </summary>
    private static void SwapModel(GameObject prefab, Transform muzzle)
    {
        var dealerModel = ModelLoader.LoadParts("dealer");
        var gunPart = dealerModel.Parts.Find(p => p.Name == "gun");
        var forend = dealerModel.Parts.Find(p => p.Name == "forend");
        var muzzleMarker = dealerModel.Markers["muzzle"];

        // Measure the vanilla meshes along the barrel while hiding them.
        var renderers = prefab.GetComponentsInChildren<MeshRenderer>(true);
        float vanillaMin = float.MaxValue, vanillaMax = float.MinValue;
        var trace = new System.Text.StringBuilder();
        int hidden = 0;
        foreach (var renderer in renderers)
        {
            var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
            // Disabled, inactive or meshless renderers stay as they are and do not count toward
            // the vanilla length.
            if (!renderer.enabled || !renderer.gameObject.activeSelf || mesh == null)
            {
                continue;
            }

            renderer.enabled = false;
            hidden++;
            var mb = mesh.bounds;
            float min = float.MaxValue, max = float.MinValue;
            // Projects all eight corners of the local mesh box onto the muzzle's forward axis in
            // world space. Their min and max give the mesh's extent along the barrel.
            for (int i = 0; i < 8; i++)
            {
                var corner = mb.center + Vector3.Scale(mb.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                float p = Vector3.Dot(renderer.transform.TransformPoint(corner), muzzle.forward);
                min = Mathf.Min(min, p);
                max = Mathf.Max(max, p);
            }
            trace.Append($"\n  {renderer.name} ({mesh.name}), вдоль ствола {min:F2}..{max:F2}");
            vanillaMin = Mathf.Min(vanillaMin, min);
            vanillaMax = Mathf.Max(vanillaMax, max);
        }

        if (Settings.DiagnosticsEnabled.Value)
        {
            Plugin.Log.LogInfo($"Дробовик: ванильные меши:{trace}");
        }

        // If nothing was measured, vanillaMax is still float.MinValue, so the length is 0.
        float vanillaLen = vanillaMax > vanillaMin ? vanillaMax - vanillaMin : 0f;
        // The model scales to the vanilla length, measured against our gun mesh.
        float fullLen = gunPart.Model.Mesh.bounds.size.z;
        // Scale is the vanilla length over our mesh length, clamped to 0.6..1.4. For example, 1.0
        // m vanilla against 0.8 m ours gives 1.25. If 0.1 m or less was measured, the model keeps
        // scale 1.
        float scale = vanillaLen > 0.1f ? Mathf.Clamp(vanillaLen / fullLen, 0.6f, 1.4f) : 1f;
        var wrapper = new GameObject("Buckshot Model").transform;
        wrapper.SetParent(muzzle.parent, false);
        wrapper.localRotation = muzzle.localRotation;
        wrapper.localScale = Vector3.one * scale;
        // Shifts the wrapper back by the muzzle marker's scaled, rotated offset from the gun
        // pivot, so our muzzle marker lands on the vanilla muzzle spot.
        wrapper.localPosition = muzzle.localPosition
            - muzzle.localRotation * ((muzzleMarker - gunPart.Pivot) * scale);

        var gunModel = AddPart(wrapper, gunPart, Vector3.zero);
        AddPart(gunModel.transform, forend, forend.Pivot - gunPart.Pivot);

        // The cut plane sits SawCut model units behind the muzzle marker, in gun-part local space
        // and before scaling.
        float cutZ = (muzzleMarker - gunPart.Pivot).z - SawCut;
        var shortMesh = Object.Instantiate(gunPart.Model.Mesh);
        shortMesh.name = gunPart.Model.Mesh.name + " Sawed";
        var verts = shortMesh.vertices;
        // Vertices past the cut are pressed onto the cut plane rather than removed. This keeps the
        // vertex count, triangles and UVs, while the part past the plane collapses flat.
        for (int i = 0; i < verts.Length; i++)
        {
            if (verts[i].z > cutZ)
            {
                verts[i].z = cutZ;
            }
        }

        shortMesh.vertices = verts;
        shortMesh.RecalculateBounds();

        var model = wrapper.gameObject.AddComponent<BuckshotModel>();
        model.Gun = gunModel.GetComponent<MeshFilter>();
        model.Normal = gunPart.Model.Mesh;
        model.Sawed = shortMesh;
        model.Tip = CutTip(gunPart.Model.Mesh, cutZ);
        model.CutLocal = new Vector3((muzzleMarker - gunPart.Pivot).x, (muzzleMarker - gunPart.Pivot).y, cutZ);
        model.Muzzle = muzzle;
        model.MuzzleNormal = muzzle.localPosition;
        // Moves the muzzle back along its own forward axis by the cut in parent units. For
        // example, scale 1.25 moves it back 0.25.
        model.MuzzleSawed = muzzle.localPosition - muzzle.localRotation * Vector3.forward * (SawCut * scale);

        Plugin.Log.LogInfo($"Дробовик: модель обреза, ванильная длина {vanillaLen:F2} м, " +
            $"наша {fullLen:F2} м, масштаб {scale:F2}, скрыто ванильных мешей: {hidden}");
    }

    /// <summary>The piece of the barrel beyond the cut.</summary>
    private static Mesh CutTip(Mesh source, float cutZ)
    {
        var vertices = source.vertices;
        var normals = source.normals;
        var uvs = source.uv;
        var triangles = source.triangles;

        // Maps source vertex indices to tip indices, so shared vertices are copied once. The
        // source must carry one normal and one UV per vertex.
        var map = new Dictionary<int, int>();
        var newVerts = new List<Vector3>();
        var newNormals = new List<Vector3>();
        var newUvs = new List<Vector2>();
        var newTris = new List<int>();

        for (int i = 0; i < triangles.Length; i += 3)
        {
            // Only triangles lying wholly past the cut go into the tip. A triangle with any vertex
            // at or before cutZ is dropped.
            if (vertices[triangles[i]].z <= cutZ || vertices[triangles[i + 1]].z <= cutZ ||
                vertices[triangles[i + 2]].z <= cutZ)
            {
                continue;
            }

            for (int k = 0; k < 3; k++)
            {
                int sourceIndex = triangles[i + k];
                if (!map.TryGetValue(sourceIndex, out var tipIndex))
                {
                    tipIndex = newVerts.Count;
                    map[sourceIndex] = tipIndex;
                    newVerts.Add(vertices[sourceIndex]);
                    newNormals.Add(normals[sourceIndex]);
                    newUvs.Add(uvs[sourceIndex]);
                }

                newTris.Add(tipIndex);
            }
        }

        var tip = new Mesh { name = source.name + " Tip" };
        tip.SetVertices(newVerts);
        tip.SetNormals(newNormals);
        tip.SetUVs(0, newUvs);
        tip.SetTriangles(newTris, 0);
        tip.RecalculateBounds();
        return tip;
    }

    private static GameObject AddPart(Transform parent, ModelLoader.Part part, Vector3 localPosition)
    {
        var obj = new GameObject(part.Name);
        obj.transform.SetParent(parent, false);
        obj.transform.localPosition = localPosition;
        var meshFilter = obj.AddComponent<MeshFilter>();
        meshFilter.sharedMesh = part.Model.Mesh;

        var renderer = obj.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = part.Model.Materials;
        return obj;
    }
}

/// <summary>Hot-swaps the gun mesh (normal <-> sawed) and the matching muzzle spot.</summary>
internal sealed class BuckshotModel : MonoBehaviour
{
    public MeshFilter Gun;
    public Mesh Normal;
    public Mesh Sawed;
    public Mesh Tip;
    public Vector3 CutLocal;
    public Transform Muzzle;
    public Vector3 MuzzleNormal;
    public Vector3 MuzzleSawed;

    public void SetSawed(bool sawed)
    {
        // The tip drops only when switching from another mesh to Sawed. Repeated SetSawed(true)
        // calls spawn nothing more.
        if (sawed && Gun.sharedMesh != Sawed)
        {
            DropTip();
        }

        Gun.sharedMesh = sawed ? Sawed : Normal;
        Muzzle.localPosition = sawed ? MuzzleSawed : MuzzleNormal;
    }

    /// <summary>
    /// Spawns the cut-off barrel tip in world space where the gun is, with a box collider
    /// and a rigidbody, and removes it after a few seconds.
    /// </summary>
    private void DropTip()
    {
        var tip = new GameObject("Sawed Barrel Tip");
        // The tip mesh shares the gun part's local space, so the gun's world pose and lossy scale
        // put it exactly over the cut-off barrel.
        tip.transform.SetPositionAndRotation(Gun.transform.position, Gun.transform.rotation);
        tip.transform.localScale = Gun.transform.lossyScale;
        var filter = tip.AddComponent<MeshFilter>();
        filter.sharedMesh = Tip;
        var renderer = tip.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = Gun.GetComponent<MeshRenderer>().sharedMaterials;

        // It falls away from the gun with a little random spin.
        var collider = tip.AddComponent<BoxCollider>();
        // The box fits the tip's local bounds, which lie far from its pivot, so the center must be
        // set too.
        collider.center = Tip.bounds.center;
        collider.size = Tip.bounds.size;

        var body = tip.AddComponent<Rigidbody>();
        body.mass = 0.3f;
        body.linearVelocity = -Gun.transform.up * 0.6f + Random.insideUnitSphere * 0.3f;
        body.angularVelocity = Random.insideUnitSphere * 5f;

        Object.Destroy(tip, TipLifeSeconds);
    }

    private const float TipLifeSeconds = 8f;
}

/// <summary>
/// Shells of the shotgun: each battery bar is one shell, one is spent per pull. The host
/// decides whether a pull is live or blank and sends the result to everyone.
/// </summary>
internal sealed class BuckshotShells : MonoBehaviour
{
    private const float ChargeQuietSeconds = 1f;

    private ItemGun _gun;
    private ItemBattery _battery;
    private float _lastLife = -1f;
    private float _chargeQuiet;
    private bool _charging;
    private double _nextShotTime;

    /// <summary>Whether the last fired shell was live.</summary>
    internal bool LastPoolShellLive { get; set; }

    private void Awake()
    {
        _gun = GetComponent<ItemGun>();
        _battery = GetComponent<ItemBattery>();
    }

    private void OnEnable() => Alive.Add(this);

    private void OnDisable() => Alive.Remove(this);

    /// <summary>
    /// Holds every enabled shotgun so ResizeAll reaches them. OnEnable and OnDisable keep it
    /// current.
    /// </summary>
    private static readonly System.Collections.Generic.List<BuckshotShells> Alive = new();

    /// <summary>Sets the number of shells on every active shotgun.</summary>
    public static void ResizeAll(int bars)
    {
        foreach (var gun in Alive)
        {
            gun.Resize(bars);
        }
    }

    private void Start()
    {
        Resize(ShellPool.Size);
    }

    private void Resize(int bars)
    {
        // Non-positive counts and unchanged counts are ignored.
        if (_battery == null || bars <= 0 || _battery.batteryBars == bars)
        {
            return;
        }

        _battery.batteryBars = bars;
        _battery.batteryLifeInt = _battery.BatteryBarsGet();
        var visuals = _battery.batteryVisualLogic;
        if (visuals == null)
        {
            return;
        }

        visuals.batteryBars = bars;
        // The visual bars are rebuilt to match the new count.
        visuals.BatteryBarsSet();
        visuals.BatteryBarsUpdate(_battery.batteryLifeInt, true);
    }

    private void Update()
    {
        // Only the host tracks charging, and only inside a level.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel())
        {
            return;
        }

        var life = _battery.batteryLife;
        // Seeds the first reading so the first frame is not taken as charging.
        if (_lastLife < 0f)
        {
            _lastLife = life;
        }

        // Rises of 0.01 or less do not count as charging.
        if (life > _lastLife + 0.01f)
        {
            // Charging; it counts as finished once the battery stops filling for a while.
            _charging = true;
            _chargeQuiet = 0f;
        }
        else if (_charging && (_chargeQuiet += Time.deltaTime) > ChargeQuietSeconds)
        {
            _charging = false;
            Plugin.Log.LogInfo($"Дробовик заряжен: {_battery.batteryLifeInt} из {_battery.batteryBars} патронов");
            ShellPool.OnShotgunCharged();
        }

        _lastLife = life;
    }

    /// <summary>
    /// The trigger pull on the host: respects the shot cooldown, decides whether the shell
    /// is live and fires it on all clients.
    /// </summary>
    public bool TriggerPull()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return false;
        }

        if (_battery.batteryLifeInt <= 0)
        {
            return false; // no shells left
        }

        // Returning true reports the pull as handled although nothing fires.
        if (Time.timeAsDouble < _nextShotTime)
        {
            return true; // held trigger style input inside the cooldown
        }

        // The vanilla semi-auto rate.
        _nextShotTime = Time.timeAsDouble + Mathf.Max(0.05f, _gun.shootCooldown);

        int shotId = ShotTag.Next();
        // Outside a level every shell is live, and no shot is reserved. Inside one, the
        // reservation decides.
        bool live = !SemiFunc.RunIsLevel() || DealerDamagePatches.ReserveShotgunShot(shotId);
        if (SemiFunc.IsMultiplayer())
        {
            // RpcTarget.All includes the host, so in multiplayer the host fires through the RPC
            // too. In single player it is called directly with default info.
            _gun.photonView.RPC(nameof(FireShellRPC), RpcTarget.All, live, shotId);
        }
        else
        {
            FireShellRPC(live, shotId, default);
        }

        _gun.StateSet(ItemGun.State.Reloading);
        return true;
    }

    [PunRPC]
    private void FireShellRPC(bool live, int shotId, PhotonMessageInfo info = default)
    {
        // Calls that did not come from the host are dropped.
        if (!SemiFunc.MasterOnlyRPC(info))
        {
            return;
        }

        LastPoolShellLive = live;
        // The finally block reloads an empty drum even if Execute throws. Only the host does this,
        // and only in a level.
        try
        {
            BuckshotFire.Execute(_gun, live, shotId, info);
        }
        finally
        {
            // Reload the drum once it runs dry.
            if (SemiFunc.IsMasterClientOrSingleplayer() && SemiFunc.RunIsLevel())
            {
                ShellPool.ReloadIfEmpty();
            }
        }

        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            Plugin.Log.LogInfo($"Дробовик: {(live ? "БОЕВОЙ" : "холостой без дроби и урона")}, " +
                $"патронов {_battery.batteryLifeInt} из {_battery.batteryBars}");
        }
    }

    /// <summary>
    /// A locally requested shotgun pull. The host fires immediately; a client asks the
    /// host and never simulates his own cooldown/reload/ammo state as a separate weapon.
    /// </summary>
    internal bool RequestPull()
    {
        // The client checks its local battery before asking. The host checks again in TriggerPull.
        if (_battery == null || _battery.batteryLifeInt <= 0)
        {
            return false;
        }

        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            return TriggerPull();
        }

        if (_gun == null || _gun.photonView == null)
        {
            return false;
        }

        // True here means the request was sent. The host decides whether a shell is actually
        // fired.
        _gun.photonView.RPC(nameof(RequestPullRPC), RpcTarget.MasterClient);
        return true;
    }

    /// <summary>
    /// A client's pull request. The host only accepts it if the sender is holding the gun.
    /// </summary>
    [PunRPC]
    private void RequestPullRPC(PhotonMessageInfo info = default)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || info.Sender == null)
        {
            return;
        }

        var physGrab = GetComponent<PhysGrabObject>();
        if (physGrab == null)
        {
            return;
        }

        bool grabbedBySender = false;
        foreach (var grab in physGrab.playerGrabbing)
        {
            var player = grab != null ? grab.playerAvatar : null;
            // Only a player who is grabbing the gun at this moment can make it fire.
            if (player != null && player.photonView != null && player.photonView.OwnerActorNr == info.Sender.ActorNumber)
            {
                grabbedBySender = true;
                break;
            }
        }

        if (!grabbedBySender)
        {
            return;
        }

        TriggerPull();
    }
}

/// <summary>
/// Replaces the vanilla ItemGun.Shoot with our shell pull on guns that carry
/// <see cref="BuckshotShells"/>.
/// </summary>
[HarmonyPatch(typeof(ItemGun), nameof(ItemGun.Shoot))]
internal static class BuckshotShootPatch
{
    [HarmonyPrefix]
    private static bool Prefix(ItemGun __instance, ref bool __result)
    {
        var shells = __instance.GetComponent<BuckshotShells>();
        if (shells == null)
        {
            return true;
        }

        // Returning false skips the vanilla Shoot. The result comes from our pull.
        __result = shells.RequestPull();
        return false;
    }
}
