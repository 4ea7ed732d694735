/*
 * Runs a held repeller that uses one charge per activation, pushes things within a radius away
 * through JammerRetreat.Pulse, and plays a generated sound. The master client or singleplayer owns
 * the charge state and loads it from the saved battery level once the level is generated. Other
 * clients request that state and send use requests, which the master checks against who is
 * grabbing the item. After each use the master saves the new percentage, broadcasts the remaining
 * charges and the pulse position so every peer updates its indicators and plays the effect, and
 * removes the item once it is empty. Harmony prefixes block every battery charging path for
 * objects that carry a Jammer.
 */
using BuckshotRoulette.Core;
using BuckshotRoulette.Logic;
using HarmonyLib;
using Photon.Pun;
using System.Collections;
using UnityEngine;
using UnityEngine.Audio;

namespace BuckshotRoulette.Items;

internal sealed class Jammer : MonoBehaviour
{
    /// <summary>
    /// Seconds between uses, enforced on the master through _nextUse and mirrored on clients
    /// through _nextRequest.
    /// </summary>
    private const float Cooldown = 1.5f;
    private PhysGrabObject? _grab;
    private PhotonView? _view;
    private ItemAttributes? _attributes;
    private ItemBattery? _battery;
    private Transform? _mesh;
    /// <summary>
    /// One renderer per charge slot, filled in Awake from the Charge_N children that
    /// JammerItem.Register creates.
    /// </summary>
    private readonly MeshRenderer[] _indicators = new MeshRenderer[JammerCharges.Capacity];
    /// <summary>
    /// Starts full and stays at that value only until the saved level or a master StateRPC replaces
    /// it.
    /// </summary>
    private int _charges = JammerCharges.Capacity;
    /// <summary>
    /// False until charges are known; Update does nothing else, and the RPC handlers ignore
    /// requests, while this is false.
    /// </summary>
    private bool _ready;
    private bool _spent;
    private float _nextUse;
    private float _nextRequest;
    /// <summary>
    /// Throttles a client's state requests to one per second until StateRPC arrives.
    /// </summary>
    private float _nextStateRequest;
    /// <summary>
    /// Only the master keeps a counter; clients clear it because their charge count comes from
    /// RPCs.
    /// </summary>
    private JammerCharges? _counter;

    private void Awake()
    {
        _grab = GetComponent<PhysGrabObject>();
        _view = GetComponent<PhotonView>();
        _attributes = GetComponent<ItemAttributes>();
        _battery = GetComponent<ItemBattery>();
        _mesh = transform.Find("Mesh");
        for (var i = 0; i < _indicators.Length; i++)
        {
            // Throws if any Charge_N child is missing, so the prefab must have been built by
            // JammerItem.Register.
            _indicators[i] = _mesh.Find($"Charge_{i + 1}").GetComponent<MeshRenderer>();
        }
    }

    private void LoadSavedCharges()
    {
        // The stored battery level is handed to JammerCharges, and the remaining charge count is
        // read back from it.
        _counter = new JammerCharges(StatsManager.instance.GetBatteryLevel(_attributes.instanceName));
        _charges = _counter.Remaining;
        _ready = true;
        UpdateIndicators();
        // An item saved with no charges left is removed as soon as it loads.
        if (_charges == 0)
        {
            Spend();
        }
    }

    private void Update()
    {
        if (!_ready)
        {
            // The master waits until the level is generated and StatsManager holds an entry under
            // this instance name, since the saved level is read from that entry.
            if (SemiFunc.IsMasterClientOrSingleplayer() && LevelGenerator.Instance != null &&
                LevelGenerator.Instance.Generated && StatsManager.instance != null &&
                !string.IsNullOrEmpty(_attributes.instanceName) &&
                StatsManager.instance.item.ContainsKey(_attributes.instanceName))
            {
                LoadSavedCharges();
            }
            else if (SemiFunc.IsMultiplayer() && !SemiFunc.IsMasterClientOrSingleplayer() &&
                     LevelGenerator.Instance != null && LevelGenerator.Instance.Generated &&
                     Time.time >= _nextStateRequest)
            {
                _nextStateRequest = Time.time + 1f;
                _view.RPC(nameof(StateRequestRPC), RpcTarget.MasterClient);
            }

            return;
        }

        // On the master, this still removes the item if charges reach zero by a path that did not
        // call Spend itself.
        if (SemiFunc.IsMasterClientOrSingleplayer() && _charges == 0 && !_spent)
        {
            Spend();
        }

        if (SemiFunc.IsMasterClientOrSingleplayer() && _grab.playerGrabbing.Count > 0)
        {
            // Holds the item at a fixed tilt and slightly lowered while anyone grabs it.
            _grab.TurnXYZ(Quaternion.Euler(8f, 0f, 0f), Quaternion.Euler(0f, 180f, 0f), Quaternion.identity);
            _grab.OverrideGrabVerticalPosition(-0.2f);
        }

        // Input is read only by the local holder, during a level, with charges left, outside both
        // cooldowns and while player input is enabled.
        if (_spent || _charges <= 0 || !_grab.heldByLocalPlayer || !SemiFunc.RunIsLevel() ||
            Time.time < _nextUse || Time.time < _nextRequest ||
            PlayerController.instance == null || PlayerController.instance.InputDisableTimer > 0f ||
            !SemiFunc.InputDown(InputKey.Grab))
        {
            return;
        }

        if (SemiFunc.IsMultiplayer())
        {
            // The client starts its own cooldown because _nextUse only advances on the master.
            _nextRequest = Time.time + Cooldown;
            _view.RPC(nameof(UseRequestRPC), RpcTarget.MasterClient);
        }
        else
        {
            Activate();
        }
    }

    [PunRPC]
    private void UseRequestRPC(PhotonMessageInfo info = default)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || info.Sender == null || !_ready || _spent)
        {
            return;
        }

        // Activates only if the sender is among the current grabbers and is neither disabled nor
        // dead.
        foreach (var grabber in _grab.playerGrabbing)
        {
            var player = grabber != null ? grabber.playerAvatar : null;
            if (player == null || player.photonView == null || player.photonView.OwnerActorNr != info.Sender.ActorNumber ||
                player.isDisabled || player.deadSet)
            {
                continue;
            }

            Activate();
            return;
        }
    }

    private void Activate()
    {
        // Activate is reached both from local input and from RPCs, so every condition is checked
        // again here; shop items never fire.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !_ready || _spent || _charges <= 0 || !SemiFunc.RunIsLevel() ||
            _attributes.shopItem || Time.time < _nextUse || !StatsManager.instance.item.ContainsKey(_attributes.instanceName))
        {
            return;
        }

        // A missing counter is rebuilt from the current count as an integer percentage; for
        // example, 2 charges with a capacity of 3 give 2*100/3 = 66.
        _counter ??= new JammerCharges(_charges * 100 / JammerCharges.Capacity);
        // The counter can refuse a use at the given time, and then nothing changes.
        if (!_counter.TryUse(Time.timeAsDouble))
        {
            return;
        }

        _nextUse = Time.time + Cooldown;
        _charges = _counter.Remaining;
        StatsManager.instance.ItemUpdateStatBattery(_attributes.instanceName, _counter.SavedPercent, true);
        // The local offset is multiplied by ModelScale so the pulse origin follows the scaled
        // model.
        var position = _mesh.TransformPoint(new Vector3(0f, 0.021f, 0.025f) * JammerItem.ModelScale);
        var repelled = JammerRetreat.Pulse(position, Settings.JammerRadius.Value);
        Plugin.Log.LogInfo($"Глушилка: отступают {repelled}, осталось {_charges}/3 зарядов");
        if (SemiFunc.IsMultiplayer())
        {
            // RpcTarget.All includes the master, so the master applies the pulse through PulseRPC
            // as well.
            _view.RPC(nameof(PulseRPC), RpcTarget.All, _charges, position);
        }
        else
        {
            ApplyPulse(_charges, position);
        }

        if (_charges == 0)
        {
            Spend();
        }
    }

    [PunRPC]
    private void StateRequestRPC(PhotonMessageInfo info = default)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !_ready || info.Sender == null)
        {
            return;
        }

        _view.RPC(nameof(StateRPC), info.Sender, _charges);
    }

    [PunRPC]
    private void StateRPC(int charges, PhotonMessageInfo info = default)
    {
        // Accepts state only from the master, and only counts from 0 to Capacity.
        if (info.Sender != PhotonNetwork.MasterClient || charges is < 0 or > JammerCharges.Capacity)
        {
            return;
        }

        _charges = charges;
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            _counter = null;
        }

        _ready = true;
        UpdateIndicators();
    }

    [PunRPC]
    private void PulseRPC(int charges, Vector3 position, PhotonMessageInfo info = default)
    {
        if (info.Sender != PhotonNetwork.MasterClient || charges is < 0 or > JammerCharges.Capacity)
        {
            return;
        }

        ApplyPulse(charges, position);
    }

    private void ApplyPulse(int charges, Vector3 position)
    {
        _charges = charges;
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            _counter = null;
        }

        _ready = true;
        UpdateIndicators();
        JammerFx.Play(position);
    }

    private void UpdateIndicators()
    {
        // Shows charges as a battery percentage; for example, 2 of 3 gives 66.67.
        _battery.batteryLife = _charges * 100f / JammerCharges.Capacity;
        _battery.batteryLifeInt = _charges;
        for (var i = 0; i < _indicators.Length; i++)
        {
            // The first _charges slots use the charged material, and the rest use the empty one.
            _indicators[i].sharedMaterial = i < _charges ? JammerItem.ChargedMaterial : JammerItem.EmptyMaterial;
        }
    }

    private void Spend()
    {
        if (_spent)
        {
            return;
        }

        _spent = true;
        StatsManager.instance.ItemRemove(_attributes.instanceName);
        _attributes.DisableUI(true);
        StartCoroutine(RemoveSpent());
    }

    private IEnumerator RemoveSpent()
    {
        // Waits one second before the object is destroyed, and only the master destroys the
        // networked object.
        yield return new WaitForSeconds(1f);
        if (_grab != null && SemiFunc.IsMasterClientOrSingleplayer())
        {
            _grab.DestroyPhysGrabObject();
        }
    }
}

[HarmonyPatch(typeof(ItemBattery), nameof(ItemBattery.ReceiveCharge))]
internal static class JammerNoReceiveCharge
{
    /// <summary>
    /// Returning false skips the original ReceiveCharge, and a result of 0 reports that no charge
    /// was taken; other items run normally.
    /// </summary>
    private static bool Prefix(ItemBattery __instance, ref float __result)
    {
        if (__instance.GetComponent<Jammer>() == null)
        {
            return true;
        }

        __result = 0f;
        return false;
    }
}

[HarmonyPatch(typeof(ItemBattery), nameof(ItemBattery.TransferCharge))]
internal static class JammerNoDonateCharge
{
    /// <summary>
    /// Same as above for TransferCharge, so a jammer never gives charge to other items.
    /// </summary>
    private static bool Prefix(ItemBattery __instance, ref float __result)
    {
        if (__instance.GetComponent<Jammer>() == null)
        {
            return true;
        }

        __result = 0f;
        return false;
    }
}

[HarmonyPatch(typeof(ItemBattery), nameof(ItemBattery.ChargeBattery))]
internal static class JammerNoCharger
{
    /// <summary>
    /// Skips ChargeBattery whenever the battery belongs to a Jammer.
    /// </summary>
    private static bool Prefix(ItemBattery __instance) => __instance.GetComponent<Jammer>() == null;
}

internal static class JammerFx
{
    /// <summary>
    /// Built once on first play and then shared by every jammer.
    /// </summary>
    private static Sound? _pulse;

    public static void Play(Vector3 position)
    {
        _pulse ??= new Sound
        {
            Sounds = [CreateClip()],
            Volume = 0.65f,
            VolumeRandom = 0f,
            PitchRandom = 0f,
        };
        _pulse.Play(position, 1f, 1f, 1f, 1f);
    }

    private static AudioClip CreateClip()
    {
        const int rate = 44100;
        // 0.65 seconds of mono audio at 44.1 kHz, which is 28665 samples.
        var samples = new float[Mathf.CeilToInt(rate * 0.65f)];
        var phase = 0f;
        for (var i = 0; i < samples.Length; i++)
        {
            var time = i / (float)rate;
            // The pitch sweeps between 700 and 2900 Hz at 4.5 cycles per second.
            var frequency = 1800f + 1100f * Mathf.Sin(time * Mathf.PI * 9f);
            // Accumulating phase keeps the waveform continuous while the frequency changes.
            phase += frequency * Mathf.PI * 2f / rate;
            // A 15 ms fade-in and a 120 ms fade-out that reaches zero at 0.65 seconds.
            var envelope = Mathf.Clamp01(time / 0.015f) * Mathf.Clamp01((0.65f - time) / 0.12f);
            // Amplitude throbs 12 times a second, between 0.45 and 1.0.
            var throb = 0.45f + 0.55f * Mathf.Pow(0.5f + 0.5f * Mathf.Sin(time * Mathf.PI * 24f), 2f);
            // The fundamental plus a second harmonic at 0.12 strength, scaled down to 0.45
            // overall.
            samples[i] = (Mathf.Sin(phase) + Mathf.Sin(phase * 2f) * 0.12f) * envelope * throb * 0.45f;
        }

        var clip = AudioClip.Create("BuckshotRoulette Repeller Pulse", samples.Length, 1, rate, false);
        clip.SetData(samples, 0);
        return clip;
    }
}
