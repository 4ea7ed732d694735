/*
 * Lets a held consumable cuff an enemy with hands within 2 m of the camera ray. Singleplayer cuffs
 * at once, while multiplayer sends the enemy index and hit point to the master. The master finds
 * the holder among the grabbers by sender actor, then TryCuff recasts from the holder's eye toward
 * the hit point and cuffs only if the same enemy comes back. On success the item is marked used,
 * removed from stats and destroyed after 0.2 s. A half-second cooldown throttles repeated presses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BuckshotRoulette.Items;

/// <summary>
/// Наручники — расходник: защёлкиваются на монстре с руками прямо перед игроком и обезоруживают его.
/// После применения предмет удаляется.
/// </summary>
internal sealed class Handcuffs : MonoBehaviour
{
    private const float ReachMeters = 2f;
    private static readonly Quaternion HoldPitch = Quaternion.Euler(8f, 0f, 0f);
    private static readonly Quaternion HoldYaw = Quaternion.identity;

    private PhysGrabObject _grab;
    private PhotonView _view;
    private ItemAttributes _attributes;
    private bool _used;
    /// <summary>
    /// Seconds until another attempt is allowed; set only once a target has been found.
    /// </summary>
    private float _requestCooldown;

    private void Awake()
    {
        _grab = GetComponent<PhysGrabObject>();
        _view = GetComponent<PhotonView>();
        _attributes = GetComponent<ItemAttributes>();
    }

    private void Update()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer() && _grab.playerGrabbing.Count > 0)
        {
            _grab.TurnXYZ(HoldPitch, HoldYaw, Quaternion.identity);
            _grab.OverrideGrabVerticalPosition(-0.2f);
        }

        // Counts down every frame, held or not.
        if (_requestCooldown > 0f) _requestCooldown -= Time.deltaTime;

        if (_used || _requestCooldown > 0f || !_grab.heldByLocalPlayer
            || PlayerController.instance == null || PlayerController.instance.InputDisableTimer > 0f
            || !SemiFunc.InputDown(InputKey.Interact))
            return;

        // Цель ищем по лучу камеры до отправки запроса: в сети TryCuff выполняется на мастере
        // и перепроверяет точку попадания от глаз держащего.
        var camera = Camera.main;
        if (camera == null) return;
        var target = FindTarget(camera.transform.position, camera.transform.forward, PlayerAvatar.instance, out var hitPoint);
        if (target == null) return;

        // Set before the request goes out, so a request the master silently rejects still cannot
        // be resent faster than twice a second.
        _requestCooldown = 0.5f;
        if (SemiFunc.IsMultiplayer())
        {
            var enemyIndex = SemiFunc.EnemyGetIndex(target);
            // An enemy without an index sends nothing, but the cooldown has already started.
            if (enemyIndex < 0 || _view == null) return;
            _view.RPC("CuffRequestRPC", RpcTarget.MasterClient, enemyIndex, hitPoint);
        }
        else
        {
            TryCuff(target, PlayerAvatar.instance, hitPoint);
        }
    }

    /// <summary>Первый монстр на луче в пределах досягаемости; твёрдый коллайдер перед ним закрывает цель.</summary>
    private Enemy FindTarget(Vector3 origin, Vector3 direction, PlayerAvatar holder, out Vector3 hitPoint)
    {
        hitPoint = default;
        var hits = Physics.RaycastAll(origin, direction, ReachMeters, ~0,
            QueryTriggerInteraction.Ignore);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (var hit in hits)
        {
            // The handcuffs' own colliders are skipped.
            if (hit.collider == null || hit.transform.IsChildOf(transform)) continue;
            if (holder != null && hit.transform.GetComponentInParent<PlayerAvatar>() == holder) continue;
            var body = hit.transform.GetComponentInParent<EnemyRigidbody>();
            // The enemy is resolved through EnemyRigidbody, then Enemy, then EnemyParent.
            var enemy = body != null ? body.enemy : hit.transform.GetComponentInParent<Enemy>();
            if (enemy == null)
                enemy = hit.transform.GetComponentInParent<EnemyParent>()?.Enemy;
            if (enemy != null)
            {
                hitPoint = hit.point;
                // The first enemy hit decides: one without hands returns null, without looking
                // further.
                return CuffedEnemy.HasHands(enemy) ? enemy : null;
            }
            // Прочий коллайдер уровня перекрывает монстра на пути.
            if (hit.collider != null && !hit.collider.isTrigger)
                return null;
        }
        return null;
    }

    // ---- online: запрос мастеру, мастер валидирует и надевает наручники ----

    [PunRPC]
    private void CuffRequestRPC(int enemyIndex, Vector3 hitPoint, PhotonMessageInfo info = default)
    {
        // Only the master acts, and only while the item is unused.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || info.Sender == null || _used || _grab == null)
            return;

        // Держащий — тот из схвативших предмет, кто прислал запрос.
        PlayerAvatar holder = null;
        foreach (var grabber in _grab.playerGrabbing)
        {
            var player = grabber != null ? grabber.playerAvatar : null;
            if (player == null || player.photonView == null) continue;
            // A grabber counts as the holder only when its owner actor matches the sender.
            if (player.photonView.OwnerActorNr != info.Sender.ActorNumber) continue;
            holder = player;
            break;
        }
        if (holder == null)
            return;

        TryCuff(SemiFunc.EnemyGetFromIndex(enemyIndex), holder, hitPoint);
    }

    private void TryCuff(Enemy target, PlayerAvatar holder, Vector3 hitPoint)
    {
        // Needs a spawned enemy that is alive (a missing Health counts as alive), has hands and is
        // not already cuffed.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || _used || target == null
            || holder == null || target.EnemyParent == null
            || !target.EnemyParent.Spawned
            || (target.Health != null && target.Health.dead)
            || !CuffedEnemy.HasHands(target) || CuffedEnemy.IsTargetCuffed(target))
            return;

        // Дистанция и видимость проверяются на мастере от глаз держащего до точки попадания.
        var eye = holder.PlayerVisionTarget != null ? holder.PlayerVisionTarget.VisionTransform : null;
        if (eye == null) return;
        var to = hitPoint - eye.position;
        var distance = to.magnitude;
        // Rejects a bad or distant hit point, and a zero-length vector that would make the
        // direction below invalid.
        if (float.IsNaN(distance) || float.IsInfinity(distance) || distance > ReachMeters || distance < 0.001f)
            return;
        // The ray from the eye must return the same enemy, so a wall or a nearer enemy between
        // them cancels the cuffing.
        if (FindTarget(eye.position, to / distance, holder, out _) != target)
            return;

        var cuff = CuffedEnemy.On(target);
        // If ApplyOnMaster fails, nothing is consumed.
        if (cuff == null || !cuff.ApplyOnMaster())
            return;

        // Marked used only after the cuffs are applied.
        _used = true;
        StatsManager.instance.ItemRemove(_attributes.instanceName);
        _attributes.DisableUI(true);
        var equippable = GetComponent<ItemEquippable>();
        if (equippable != null) Destroy(equippable);
        Plugin.Log.LogInfo($"Наручники: обезоружен {target.name} до конца забега");

        StartCoroutine(DestroyAfterRpc());
    }

    /// <summary>Удаляет наручники с небольшой задержкой после применения.</summary>
    private IEnumerator DestroyAfterRpc()
    {
        yield return new WaitForSeconds(0.2f);
        // Only the authority destroys the networked object.
        if (_grab != null && SemiFunc.IsMasterClientOrSingleplayer())
            _grab.DestroyPhysGrabObject();
    }
}
