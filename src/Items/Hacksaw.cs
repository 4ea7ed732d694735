/*
 * Lets a held hacksaw be spent once on a damage-dealing item in front of the camera. Each frame
 * the local holder raycasts for a target and outlines it. On Interact, singleplayer calls Saw
 * directly, while multiplayer asks the master by RPC. The master re-checks the sender and the
 * distance, then reserves the target in a static set shared by every hacksaw, so a reserved item
 * is refused to any other. It then broadcasts SawRPC so each client runs the Sawing coroutine,
 * which plays effects, waits, arms SawedOff on the target, releases the reservation and lets the
 * master destroy the hacksaw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BuckshotRoulette.Items;

/// <summary>
/// Ножовка: держится в руке и по нажатию пилит предмет, наносящий урон, прямо перед собой.
/// После пропила предмет помечается пропиленным.
/// Расходник: после применения ножовка удаляется.
/// </summary>
internal sealed class Hacksaw : MonoBehaviour
{
    /// <summary>
    /// Camera raycast length for picking a target; the master's own check in SawRequestRPC measures
    /// holder-to-target distance against 4 m instead.
    /// </summary>
    private const float ReachMeters = 3f;
    /// <summary>
    /// Local X offset of the mesh at the peak of each stroke.
    /// </summary>
    private const float StrokeAmplitude = 0.06f;
    /// <summary>
    /// Full sine cycles per second, so one back-and-forth takes 1 / 2.6 ≈ 0.385 s.
    /// </summary>
    private const float StrokesPerSecond = 2.6f;

    /// <summary>
    /// Pitch and yaw handed to TurnXYZ while the hacksaw is grabbed, turning the blade sideways in
    /// the hand.
    /// </summary>
    private static readonly Quaternion HoldPitch = Quaternion.Euler(8f, 0f, 0f);
    private static readonly Quaternion HoldYaw = Quaternion.Euler(0f, 90f, 0f);
    /// <summary>Предметы, над которыми ножовка уже работает.</summary>
    private static readonly HashSet<int> SawingTargets = [];

    private PhysGrabObject _grab;
    private PhotonView _view;
    private ItemAttributes _attributes;
    private Transform _mesh;
    private Vector3 _meshRest;
    /// <summary>
    /// Negative means not animating; otherwise it holds the seconds elapsed since Sawing started
    /// and drives AnimateSawing.
    /// </summary>
    private float _sawTime = -1f;
    private bool _used;
    /// <summary>
    /// Zero means this instance holds no entry in SawingTargets; nonzero is the key that OnDestroy
    /// must release if the coroutine never finishes.
    /// </summary>
    private int _reservedTargetId;
    /// <summary>
    /// Last target passed to Highlight, kept so an unchanged target does not rebuild the shells
    /// every frame.
    /// </summary>
    private ItemAttributes _highlighted;

    /// <summary>
    /// Outline shells owned by this hacksaw; they are destroyed whenever the highlighted target
    /// changes.
    /// </summary>
    private readonly List<GameObject> _outline = [];

    private void Awake()
    {
        _grab = GetComponent<PhysGrabObject>();
        _view = GetComponent<PhotonView>();
        _attributes = GetComponent<ItemAttributes>();
        // Awake expects a child named "Mesh"; its resting local position is the centre the saw
        // animation oscillates around.
        _mesh = transform.Find("Mesh");
        _meshRest = _mesh.localPosition;
    }

    private void Update()
    {
        // Only the authority steers the grab pose, so clients do not fight over orientation.
        if (SemiFunc.IsMasterClientOrSingleplayer() && _grab.playerGrabbing.Count > 0)
        {
            _grab.TurnXYZ(HoldPitch, HoldYaw, Quaternion.identity);
            _grab.OverrideGrabVerticalPosition(-0.2f);
        }

        AnimateSawing();

        // Only the holding client with an unused hacksaw looks for targets; every other client
        // passes null, which clears any outline it still shows.
        var local = !_used && _grab.heldByLocalPlayer;
        var target = local ? FindTarget() : null;
        Highlight(target);

        // Interact is ignored without a valid target or while player input is disabled.
        if (!local || target == null || PlayerController.instance.InputDisableTimer > 0f
            || !SemiFunc.InputDown(InputKey.Interact))
            return;

        // Only the view ID is sent; the master resolves and revalidates the target itself.
        if (SemiFunc.IsMultiplayer())
            _view.RPC("SawRequestRPC", RpcTarget.MasterClient,
                target.GetComponent<PhotonView>().ViewID);
        else
            Saw(target);
    }

    /// <summary>
    /// Clears the shells so none are left on the target while the hacksaw is inactive.
    /// </summary>
    private void OnDisable() => Highlight(null);

    private void OnDestroy()
    {
        // Frees a reservation left behind when the object dies before Sawing reaches its cleanup.
        if (_reservedTargetId != 0)
            SawingTargets.Remove(_reservedTargetId);
    }

    private ItemAttributes FindTarget()
    {
        var camera = Camera.main;
        if (camera == null) return null;

        // Trigger colliders are ignored, and the hits are sorted because RaycastAll returns them
        // unordered.
        var hits = Physics.RaycastAll(camera.transform.position, camera.transform.forward,
            ReachMeters, ~0, QueryTriggerInteraction.Ignore);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

        foreach (var hit in hits)
        {
            // Player bodies are skipped so the holder's own avatar never blocks the ray.
            if (hit.transform.GetComponentInParent<PlayerAvatar>() != null)
                continue;
            var attributes = hit.transform.GetComponentInParent<ItemAttributes>();
            if (attributes != null && attributes.gameObject == gameObject)
                continue;
            // The nearest remaining hit decides alone: a wall or a harmless item yields null
            // instead of looking further along the ray.
            return attributes != null && DealsDamage(attributes) ? attributes : null;
        }
        return null;
    }

    /// <summary>Пилить можно только то, что наносит урон: огнестрел, холодное оружие или предмет с HurtCollider.</summary>
    private static bool DealsDamage(ItemAttributes item) =>
        item.GetComponent<ItemGun>() != null || item.GetComponentInChildren<ItemMelee>(true) != null
        || item.GetComponentInChildren<HurtCollider>(true) != null;

    private void Highlight(ItemAttributes target)
    {
        // An unchanged target returns early, so the existing shells stay as they are.
        if (target == _highlighted)
            return;
        foreach (var outline in _outline)
            if (outline != null) Destroy(outline);
        _outline.Clear();
        _highlighted = target;
        if (target != null)
            _outline.AddRange(HacksawFx.Outline(target.gameObject));
    }

    // ---- online: запрос мастеру, мастер валидирует и разыгрывает пропил на всех ----

    [PunRPC]
    private void SawRequestRPC(int targetViewId, PhotonMessageInfo info = default)
    {
        // Only the master handles requests, and none are accepted once the hacksaw is spent.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || info.Sender == null || _used || _grab == null)
            return;

        PlayerAvatar holder = null;
        // The sender counts only if one of the current grabbers is owned by the sender's actor;
        // otherwise the request is dropped.
        foreach (var grabber in _grab.playerGrabbing)
        {
            var player = grabber != null ? grabber.playerAvatar : null;
            if (player == null || player.photonView == null) continue;
            if (player.photonView.OwnerActorNr != info.Sender.ActorNumber) continue;
            holder = player;
            break;
        }
        if (holder == null)
            return;

        var targetView = PhotonView.Find(targetViewId);
        var target = targetView != null ? targetView.GetComponent<ItemAttributes>() : null;
        // Rejects targets that do not deal damage or whose root lies more than 4 m from the
        // holder's transform.
        if (target == null || !DealsDamage(target) || Vector3.Distance(holder.transform.position, target.transform.position) > 4f)
            return;

        Saw(target);
    }

    private void Saw(ItemAttributes target)
    {
        if (_used || target == null || !DealsDamage(target)) return;
        var targetView = target.GetComponent<PhotonView>();
        if (targetView == null) return;
        // The reservation key is the ViewID, or the instance ID when the ViewID is 0.
        var reservationId = targetView.ViewID != 0 ? targetView.ViewID : target.GetInstanceID();
        if (SawingTargets.Contains(reservationId))
            return;
        // Уже пропиленный обрез ножовку не тратит.
        var sawedOff = target.GetComponent<SawedOff>();
        // This early return comes before the reservation and before _used is set, so nothing is
        // consumed.
        if (sawedOff != null && sawedOff.Active)
        {
            Plugin.Log.LogInfo($"Ножовка: {target.name} уже пропилен, ножовка не тратится");
            return;
        }
        // Reserving and marking used before the RPC makes a second Saw call on this or another
        // hacksaw return early.
        SawingTargets.Add(reservationId);
        _reservedTargetId = reservationId;
        _used = true;

        StatsManager.instance.ItemRemove(_attributes.instanceName);

        // RpcTarget.All includes the master, so the master also starts Sawing through SawRPC,
        // keyed by the ViewID.
        if (SemiFunc.IsMultiplayer())
            _view.RPC("SawRPC", RpcTarget.All, targetView.ViewID);
        else
            StartCoroutine(Sawing(target.gameObject, reservationId));

        Plugin.Log.LogInfo($"Ножовка: пилит {target.name}");
    }

    [PunRPC]
    private void SawRPC(int targetViewId, PhotonMessageInfo info = default)
    {
        // Accepted only when it comes from the master, so clients cannot start sawing on others.
        if (!SemiFunc.MasterOnlyRPC(info))
            return;
        var targetView = PhotonView.Find(targetViewId);
        if (targetView != null)
            StartCoroutine(Sawing(targetView.gameObject, targetViewId));
    }

    /// <summary>Пиление с паузой: искры и звук, по завершении ствол помечается как пропиленный.</summary>
    private IEnumerator Sawing(GameObject target, int reservationId)
    {
        // Set again here because clients other than the master never ran Saw; it stops their
        // Update from targeting.
        _used = true;
        Highlight(null);
        _attributes.DisableUI(true);
        var equippable = GetComponent<ItemEquippable>();
        if (equippable != null) Destroy(equippable);
        _sawTime = 0f;

        var buckshotModel = target.GetComponentInChildren<BuckshotModel>(true);
        var gun = target.GetComponent<ItemGun>();
        // Effects anchor on the BuckshotModel gun with its CutLocal offset, or else on the gun
        // muzzle, or else the target root, each with a zero offset.
        var anchor = buckshotModel != null ? buckshotModel.Gun.transform
            : gun != null ? gun.gunMuzzle : target.transform;
        var cut = buckshotModel != null ? buckshotModel.CutLocal : Vector3.zero;

        HacksawFx.SawSound(anchor.TransformPoint(cut));
        HacksawFx.Sparks(anchor, cut);

        // The target may be destroyed during this wait, hence the null check below.
        yield return new WaitForSeconds(HacksawFx.SawSeconds);

        if (target != null)
        {
            SawedOff.On(target).Arm();
            Plugin.Log.LogInfo($"Ножовка: пропилен {target.name}");
        }

        _sawTime = -1f;
        // On clients the set never held this key, so Remove does nothing there.
        SawingTargets.Remove(reservationId);
        if (_reservedTargetId == reservationId)
            _reservedTargetId = 0;
        // Only the authority destroys the networked object; other clients just stop animating.
        if (SemiFunc.IsMasterClientOrSingleplayer())
            _grab.DestroyPhysGrabObject();
    }

    private void AnimateSawing()
    {
        if (_sawTime < 0f) return;
        _sawTime += Time.deltaTime;
        // For example, at _sawTime 0.096 s the phase is 0.096·2.6·2π ≈ 1.57 rad, so sin ≈ 1 and
        // the mesh sits 0.06 to the right of rest.
        _mesh.localPosition = _meshRest
            + Vector3.right * (Mathf.Sin(_sawTime * StrokesPerSecond * Mathf.PI * 2f) * StrokeAmplitude);
    }
}
