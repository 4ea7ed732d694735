/*
 * Turns an enemy into a cuffed one: it stops the enemy from attacking, bends both arms behind its
 * back every frame and draws a handcuff mesh between the hands. ApplyOnMaster runs only on the
 * master or in singleplayer. It finds the rig, marks the enemy cuffed and, in multiplayer, sends a
 * buffered RPC so every client, late joiners included, repeats the same setup. Update, on the
 * master only, keeps pulling the AI out of attack. LateUpdate, on every client, poses the arms and
 * moves the cuff mesh. Rig lookup prefers humanoid Animator bones and falls back to matching bone
 * names.
 */
using BuckshotRoulette.Core;
using System;
using System.Linq;
using UnityEngine;

namespace BuckshotRoulette.Items;

/// <summary>
/// The high execution order runs this component's LateUpdate after scripts with a lower order, so
/// the arm pose and cuff placement sit on top of their changes in the same frame.
/// </summary>
[DefaultExecutionOrder(10000)]
internal sealed class CuffedEnemy : MonoBehaviour
{
    /// <summary>
    /// A default ArmChain holds three nulls, so IsValid is false and PoseArm leaves that arm alone.
    /// </summary>
    private readonly struct ArmChain(Transform upperArm, Transform forearm, Transform hand)
    {
        public readonly Transform UpperArm = upperArm;
        public readonly Transform Forearm = forearm;
        public readonly Transform Hand = hand;
        public bool IsValid => UpperArm != null && Forearm != null && Hand != null;
    }

    private Enemy _enemy;
    private Animator _animator;
    private Transform _rigRoot;
    private Transform _leftHand;
    private Transform _rightHand;
    private ArmChain _leftArm;
    private ArmChain _rightArm;
    private GameObject _cuffVisual;
    public bool IsCuffed { get; private set; }

    private void Awake() => _enemy = GetComponent<Enemy>();

    /// <summary>
    /// Takes the enemy's EnemyParent field first, then an EnemyParent found on a parent, then the
    /// enemy's own transform.
    /// </summary>
    private static Transform RigRoot(Enemy enemy) =>
        enemy == null ? null : enemy.EnemyParent != null ? enemy.EnemyParent.transform : enemy.GetComponentInParent<EnemyParent>()?.transform ?? enemy.transform;

    private void ResolveRig()
    {
        _rigRoot = RigRoot(_enemy);
        if (_rigRoot == null) return;
        _animator = _rigRoot.GetComponentInChildren<Animator>(true);
        FindHandPair();
        _leftArm = FindArmChain(_leftHand);
        _rightArm = FindArmChain(_rightHand);
        // On a humanoid rig the Animator's upper and lower arm bones replace the name-based chain,
        // but the hand still comes from FindHandPair.
        if (_animator != null && _animator.isHuman)
        {
            _leftArm = new ArmChain(_animator.GetBoneTransform(HumanBodyBones.LeftUpperArm), _animator.GetBoneTransform(HumanBodyBones.LeftLowerArm), _leftHand);
            _rightArm = new ArmChain(_animator.GetBoneTransform(HumanBodyBones.RightUpperArm), _animator.GetBoneTransform(HumanBodyBones.RightLowerArm), _rightHand);
        }
    }

    /// <summary>
    /// Returns the existing component or adds one, so each enemy carries at most one CuffedEnemy
    /// through this path.
    /// </summary>
    public static CuffedEnemy On(Enemy enemy)
    {
        if (enemy == null) return null;
        var cuffed = enemy.GetComponent<CuffedEnemy>();
        return cuffed != null ? cuffed : enemy.gameObject.AddComponent<CuffedEnemy>();
    }

    public static bool IsTargetCuffed(Enemy enemy) => enemy != null && (enemy.GetComponent<CuffedEnemy>()?.IsCuffed ?? false);

    /// <summary>
    /// Tries three checks, cheapest first: humanoid hand bones, then names of child transforms,
    /// then names of skinned-mesh bones. The name test counts arm bones as well as hands, so an
    /// enemy with only arm-named bones also passes.
    /// </summary>
    public static bool HasHands(Enemy enemy)
    {
        var rig = RigRoot(enemy);
        if (rig == null) return false;
        var animator = rig.GetComponentInChildren<Animator>(true);
        if (animator != null && animator.isHuman && animator.GetBoneTransform(HumanBodyBones.LeftHand) != null && animator.GetBoneTransform(HumanBodyBones.RightHand) != null) return true;
        var transforms = rig.GetComponentsInChildren<Transform>(true);
        if (transforms.Any(t => IsHandName(t.name))) return true;

        var renderers = rig.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        return renderers.Where(renderer => renderer != null && renderer.bones != null).SelectMany(renderer => renderer.bones).Any(bone => bone != null && IsHandName(bone.name));
    }

    private static bool IsHandName(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        // Unlike Normalize, this strips no dots, so "Hand.L" becomes "hand.l"; it still matches
        // because "hand" is present.
        var normalized = name.Replace("_", string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty).ToLowerInvariant();
        return normalized.Contains("hand") || normalized.Contains("wrist") || normalized.Contains("forearm") || normalized.Contains("upperarm") || normalized.Contains("armleft") || normalized.Contains("armright");
    }

    public bool ApplyOnMaster()
    {
        if (IsCuffed || !SemiFunc.IsMasterClientOrSingleplayer()) return false;
        var photonView = _enemy != null ? _enemy.PhotonView : GetComponent<Photon.Pun.PhotonView>();
        // In multiplayer a view with ViewID 0 cannot carry the RPCs below, so the cuff is refused
        // rather than applied only on the master.
        if (SemiFunc.IsMultiplayer() && (photonView == null || photonView.ViewID == 0)) return false;
        // The rig must be resolved first, because StopActiveAttack needs _rigRoot and
        // EnsureCuffVisual needs both hands.
        ResolveRig();
        IsCuffed = true;
        StopActiveAttack();
        EnsureCuffVisual();
        if (SemiFunc.IsMultiplayer())
        {
            if (photonView != null)
            {
                // The buffered RPC also reaches the master; there the second run finds the visual
                // already built and only repeats the rig lookup and attack stop. The sound RPC is
                // not buffered, so late joiners get the cuffs but no replayed sound.
                photonView.RPC("ApplyCuffRPC", Photon.Pun.RpcTarget.AllBufferedViaServer);
                var position = _enemy != null && _enemy.CenterTransform != null ? _enemy.CenterTransform.position : transform.position;
                photonView.RPC("CuffSoundRPC", Photon.Pun.RpcTarget.All, position);
            }
        }
        else HandcuffsFx.Play(_enemy != null && _enemy.CenterTransform != null ? _enemy.CenterTransform.position : transform.position);
        return true;
    }

    [Photon.Pun.PunRPC]
    private void ApplyCuffRPC(Photon.Pun.PhotonMessageInfo info = default)
    {
        // Continues only when SemiFunc.MasterOnlyRPC accepts the message info.
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        ResolveRig();
        IsCuffed = true;
        StopActiveAttack();
        EnsureCuffVisual();
    }

    [Photon.Pun.PunRPC]
    private void CuffSoundRPC(Vector3 position, Photon.Pun.PhotonMessageInfo info = default)
    {
        if (SemiFunc.MasterOnlyRPC(info)) HandcuffsFx.Play(position);
    }

    private void Update()
    {
        // Only the master changes AI state, and it does so every frame because the AI can move
        // back into an attack state at any time.
        if (!IsCuffed || !SemiFunc.IsMasterClientOrSingleplayer() || _enemy == null) return;
        if (_enemy.CurrentState is EnemyState.Attack or EnemyState.AttackPrev)
            _enemy.CurrentState = EnemyState.Chase;
        var attackCollider = _enemy.GetComponent<EnemyTriggerAttack>();
        if (attackCollider != null) attackCollider.Attack = false;
    }

    private void LateUpdate()
    {
        if (!IsCuffed) return;
        PoseArms();
        UpdateCuffVisual();
    }

    private void StopActiveAttack()
    {
        if (_rigRoot == null) return;
        // Only SlowWalkerAttack components whose enemy field is this enemy are disabled; others
        // under the same root stay untouched.
        foreach (var attack in _rigRoot.GetComponentsInChildren<SlowWalkerAttack>(true))
            if (attack.enemy == _enemy) attack.enabled = false;
    }

    private void OnDestroy()
    {
        // The cuff mesh is a separate, unparented object, so it would remain in the scene after
        // the enemy without this.
        if (_cuffVisual != null) Destroy(_cuffVisual);
    }

    private void EnsureCuffVisual()
    {
        // Without both hands no cuff mesh is ever built for this enemy, but the arms are still
        // posed.
        if (_cuffVisual != null || _leftHand == null || _rightHand == null) return;
        var model = HandcuffsItem.VisualModel;
        if (model == null) return;
        var visual = new GameObject("Handcuffs Visual");
        visual.AddComponent<MeshFilter>().sharedMesh = model.Mesh;
        visual.AddComponent<MeshRenderer>().sharedMaterials = model.Materials;
        _cuffVisual = visual;
    }

    private void UpdateCuffVisual()
    {
        if (_cuffVisual == null || _leftHand == null || _rightHand == null) return;
        var span = _rightHand.position - _leftHand.position;
        _cuffVisual.transform.SetPositionAndRotation((_leftHand.position + _rightHand.position) * 0.5f, Quaternion.FromToRotation(Vector3.right, span));
        // The mesh scales with the distance between the hands, 0.2 units giving scale 1. For
        // example, 0.3 gives 1.5; 0.05 would give 0.25 and is raised to 0.5; 1.0 would give 5 and
        // is cut to 2.5.
        var scale = Mathf.Clamp(span.magnitude / 0.2f, 0.5f, 2.5f);
        _cuffVisual.transform.localScale = Vector3.one * scale;
    }

    private void FindHandPair()
    {
        _leftHand = null;
        _rightHand = null;
        if (_animator != null && _animator.isHuman)
        {
            _leftHand = _animator.GetBoneTransform(HumanBodyBones.LeftHand);
            _rightHand = _animator.GetBoneTransform(HumanBodyBones.RightHand);
            if (_leftHand != null && _rightHand != null) return;
        }

        // Leaves out this component's own transform and keeps only hand or wrist names that are
        // not fingers, thumbs or covers.
        var hands = _rigRoot.GetComponentsInChildren<Transform>(true)
            .Where(t => t != transform && IsWristName(t.name))
            .ToArray();
        if (hands.Length < 2) return;

        // "rear" counts as left and "front" as right when no left or right label exists.
        _leftHand = hands.FirstOrDefault(t => HasSide(t.name, "left"))
            ?? hands.FirstOrDefault(t => HasSide(t.name, "rear"));
        _rightHand = hands.FirstOrDefault(t => HasSide(t.name, "right"))
            ?? hands.FirstOrDefault(t => HasSide(t.name, "front"));
        if (_leftHand != null && _rightHand != null && _leftHand != _rightHand) return;

        // Runs when side labels do not give two distinct hands. It picks the pair with the largest
        // squared distance. For example, with candidates A, B and C where AB² is 0.04 and AC² is
        // 0.09, A becomes left and C right. A pair at distance zero is never chosen.
        var farthest = 0f;
        for (var a = 0; a < hands.Length; a++)
            for (var b = a + 1; b < hands.Length; b++)
            {
                var distance = (hands[a].position - hands[b].position).sqrMagnitude;
                if (distance <= farthest) continue;
                farthest = distance;
                _leftHand = hands[a];
                _rightHand = hands[b];
            }
    }

    private ArmChain FindArmChain(Transform hand)
    {
        if (hand == null) return default;
        // Walks up from the hand to the first forearm-named ancestor, then from there to the first
        // upper-arm-named one. Reaching the rig root or the top of the hierarchy on either walk
        // gives an invalid chain.
        var forearm = hand.parent;
        while (forearm != null && forearm != _rigRoot && !IsForearmName(forearm.name)) forearm = forearm.parent;
        if (forearm == null || forearm == _rigRoot) return default;
        var upperArm = forearm.parent;
        while (upperArm != null && upperArm != _rigRoot && !IsUpperArmName(upperArm.name)) upperArm = upperArm.parent;
        return upperArm == null || upperArm == _rigRoot ? default : new ArmChain(upperArm, forearm, hand);
    }

    private void PoseArms()
    {
        if (_enemy == null) return;
        var ownerTransform = _enemy.Rigidbody != null ? _enemy.Rigidbody.transform : _enemy.transform;
        var centerPosition = _enemy.CenterTransform != null ? _enemy.CenterTransform.position : _enemy.transform.position + Vector3.up;
        // The wrists aim at a point 0.28 units behind the body centre and 0.12 units below it.
        // Each hand is moved 0.1 units to its own side, and the side sign steers which way the
        // elbow bends.
        var backTarget = centerPosition - ownerTransform.forward * 0.28f - ownerTransform.up * 0.12f;
        PoseArm(_leftArm, backTarget - ownerTransform.right * 0.1f, -1f);
        PoseArm(_rightArm, backTarget + ownerTransform.right * 0.1f, 1f);
    }

    private void PoseArm(ArmChain arm, Vector3 target, float side)
    {
        if (!arm.IsValid) return;
        var upper = arm.UpperArm;
        var lower = arm.Forearm;
        var hand = arm.Hand;

        var shoulder = upper.position;
        var elbow = lower.position;
        var wrist = hand.position;
        var upperLength = Vector3.Distance(shoulder, elbow);
        var lowerLength = Vector3.Distance(elbow, wrist);
        var toTarget = target - shoulder;
        // The reach is capped just under the full arm length so the triangle below always has a
        // solution; a target beyond reach leaves the arm almost straight toward it.
        var reachable = Mathf.Min(toTarget.magnitude, upperLength + lowerLength - 0.01f);
        if (reachable < 0.01f || upperLength < 0.01f || lowerLength < 0.01f) return;

        var direction = toTarget.normalized;
        var bendHint = Vector3.ProjectOnPlane(_enemy.transform.right * side, direction).normalized;
        // If the enemy's right axis is nearly parallel to the reach direction, the projection is
        // close to zero and normalizes to zero. The enemy's forward axis is then used as the bend
        // direction.
        if (bendHint.sqrMagnitude < 0.01f) bendHint = Vector3.ProjectOnPlane(_enemy.transform.forward, direction).normalized;
        // Law of cosines: x is how far the elbow lies along the shoulder-to-target line, and y is
        // how far it sits off that line. With both bones 0.3 and reach 0.4: x = (0.09 − 0.09 +
        // 0.16) / 0.8 = 0.2, and y = √(0.09 − 0.04) ≈ 0.224.
        var x = (upperLength * upperLength - lowerLength * lowerLength + reachable * reachable) / (2f * reachable);
        var y = Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - x * x));
        var solvedElbow = shoulder + direction * x + bendHint * y;

        upper.rotation = Quaternion.FromToRotation(elbow - shoulder, solvedElbow - shoulder) * upper.rotation;
        // Turning the upper arm moved its children, so the elbow and wrist are read again before
        // the forearm is aimed.
        elbow = lower.position;
        wrist = hand.position;
        lower.rotation = Quaternion.FromToRotation(wrist - elbow, target - elbow) * lower.rotation;
    }

    private static bool IsWristName(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        var normalized = Normalize(name);
        return (normalized.Contains("hand") || normalized.Contains("wrist")) && !normalized.Contains("cover") && !normalized.Contains("finger") && !normalized.Contains("thumb");
    }

    private static bool IsForearmName(string name)
    {
        var normalized = Normalize(name);
        return normalized.Contains("forearm") || normalized.Contains("lowerarm") || normalized.Contains("elbow");
    }

    private static bool IsUpperArmName(string name)
    {
        var normalized = Normalize(name);
        // && binds tighter than ||, so any name containing "arm" counts unless it is also a
        // forearm name. Names such as "shoulder" or "upperarm" always count.
        return normalized.Contains("upperarm") || normalized.Contains("shoulder") || normalized.Contains("arm") && !IsForearmName(normalized);
    }

    private static bool HasSide(string name, string side)
    {
        var normalized = Normalize(name);
        if (normalized.Contains(side)) return true;
        // Also accepts a trailing l or r after "hand" or "wrist", as in "Hand_R" → "handr". "rear"
        // and "front" are matched only by substring.
        return side == "left"
            ? normalized.EndsWith("handl") || normalized.EndsWith("wristl")
            : side == "right" && (normalized.EndsWith("handr") || normalized.EndsWith("wristr"));
    }

    /// <summary>
    /// Removes underscores, hyphens, dots and spaces and lowercases the rest, so "Upper_Arm.L"
    /// becomes "upperarml"; null or empty gives an empty string.
    /// </summary>
    private static string Normalize(string name) =>
        string.IsNullOrEmpty(name) ? string.Empty : name.Replace("_", string.Empty).Replace("-", string.Empty).Replace(".", string.Empty).Replace(" ", string.Empty).ToLowerInvariant();
}
