// Stand-in for the host game's generic enemy parts: vision, health, body, navigation and the shared states.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

/// <summary>A player in range, in front and unobstructed for VisionsToTrigger frames is seen.</summary>
public class EnemyVision : MonoBehaviour
{
    public Enemy Enemy;
    public Transform VisionTransform;
    public float VisionDistance = 15f;
    public float VisionDotStanding = 0.4f;
    public int VisionsToTrigger = 4;
    public float DisableTimer;
    public Dictionary<int, int> VisionsTriggered = new Dictionary<int, int>();
    public UnityEvent onVisionTriggered = new UnityEvent();
    public PlayerAvatar onVisionTriggeredPlayer;

    private void Awake()
    {
        if (Enemy == null) Enemy = GetComponent<Enemy>();
    }

    public void DisableVision(float time) => DisableTimer = time;

    private void Update()
    {
        if (DisableTimer > 0f)
        {
            DisableTimer -= Time.deltaTime;
            VisionsTriggered.Clear();
            return;
        }
        if (!SemiFunc.IsMasterClientOrSingleplayer() || Enemy.EnemyParent == null || !Enemy.EnemyParent.Spawned
            || Enemy.IsStunned() || Enemy.CurrentState == EnemyState.Despawn || VisionTransform == null)
            return;
        foreach (var player in EnemyWorld.Players())
        {
            var id = player.photonView.ViewID;
            if (!Sees(player))
            {
                VisionsTriggered.Remove(id);
                continue;
            }
            VisionsTriggered.TryGetValue(id, out var count);
            VisionsTriggered[id] = ++count;
            if (count < VisionsToTrigger) continue;
            onVisionTriggeredPlayer = player;
            onVisionTriggered.Invoke();
        }
    }

    private bool Sees(PlayerAvatar player)
    {
        if (player.isDisabled || player.deadSet || player.PlayerVisionTarget == null) return false;
        var from = VisionTransform.position;
        var to = player.PlayerVisionTarget.VisionTransform.position;
        var dir = to - from;
        var distance = dir.magnitude;
        if (distance > VisionDistance) return false;
        if (Vector3.Dot(VisionTransform.forward, dir.normalized) < VisionDotStanding) return false;
        return !EnemyWorld.Obstructed(from, to, Enemy, player);
    }
}

public class EnemyHealth : MonoBehaviour
{
    public Enemy enemy;
    public int health = 100;
    public int healthCurrent = 100;
    public bool dead;
    public Transform meshParent;
    public UnityEvent onHurt = new UnityEvent();
    public UnityEvent onDeath = new UnityEvent();

    private void Awake()
    {
        if (enemy == null) enemy = GetComponent<Enemy>();
        healthCurrent = health;
    }

    public void Revive()
    {
        healthCurrent = health;
        dead = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead || _damage <= 0) return;
        healthCurrent -= _damage;
        onHurt.Invoke();
        if (healthCurrent > 0) return;
        healthCurrent = 0;
        dead = true;
        onDeath.Invoke();
    }
}

/// <summary>The physical body: it follows the controller's Follow point unless stunned or told not to.</summary>
public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    public Rigidbody rb;
    public PhysGrabObject physGrabObject;
    public Transform followTarget;
    public bool gravity = true;
    public float positionSpeedIdle = 10f;
    public float positionSpeedChase = 15f;
    public float rotationSpeedIdle = 8f;
    public float rotationSpeedChase = 12f;
    public float disableFollowPositionTimer;
    public float disableFollowRotationTimer;
    public float notMovingTimer;
    private float _overridePositionTimer;
    private float _overridePositionSpeed;
    private float _overrideRotationTimer;
    private float _overrideRotationSpeed;

    private void Awake()
    {
        if (rb == null) rb = GetComponent<Rigidbody>();
        if (physGrabObject == null) physGrabObject = GetComponent<PhysGrabObject>();
    }

    public void OverrideFollowPosition(float time, float speed, float lerp = -1f)
    {
        _overridePositionTimer = time;
        _overridePositionSpeed = speed;
    }

    public void OverrideFollowRotation(float time, float speed)
    {
        _overrideRotationTimer = time;
        _overrideRotationSpeed = speed;
    }

    public void Teleport()
    {
        if (followTarget == null) return;
        transform.SetPositionAndRotation(followTarget.position, followTarget.rotation);
        notMovingTimer = 0f;
    }

    private void FixedUpdate()
    {
        var dt = Time.fixedDeltaTime;
        if (rb != null) rb.useGravity = gravity;
        var before = transform.position;
        var chasing = enemy.CurrentState is EnemyState.Chase or EnemyState.ChaseBegin or EnemyState.Attack;
        if (followTarget != null && !enemy.IsStunned())
        {
            if (disableFollowPositionTimer > 0f) disableFollowPositionTimer -= dt;
            else
            {
                var speed = _overridePositionTimer > 0f ? _overridePositionSpeed : chasing ? positionSpeedChase : positionSpeedIdle;
                transform.position = Vector3.Lerp(before, followTarget.position, Mathf.Clamp01(speed * dt));
            }
            if (disableFollowRotationTimer > 0f) disableFollowRotationTimer -= dt;
            else
            {
                var speed = _overrideRotationTimer > 0f ? _overrideRotationSpeed : chasing ? rotationSpeedChase : rotationSpeedIdle;
                transform.rotation = Quaternion.Slerp(transform.rotation, followTarget.rotation, Mathf.Clamp01(speed * dt));
            }
        }
        _overridePositionTimer -= dt;
        _overrideRotationTimer -= dt;
        notMovingTimer = Vector3.Distance(before, transform.position) < 0.1f * dt ? notMovingTimer + dt : 0f;
    }
}

/// <summary>The enemy's handle on its NavMeshAgent: short speed overrides and stops.</summary>
public class EnemyNavMeshAgent : MonoBehaviour
{
    public NavMeshAgent Agent;
    public float DefaultSpeed;
    public float DefaultAcceleration;
    public float StopTimer;
    private float _overrideTimer;

    private void Awake()
    {
        if (Agent == null) Agent = GetComponent<NavMeshAgent>();
        DefaultSpeed = Agent.speed;
        DefaultAcceleration = Agent.acceleration;
    }

    private void Update()
    {
        if (_overrideTimer > 0f)
        {
            _overrideTimer -= Time.deltaTime;
            if (_overrideTimer <= 0f) UpdateAgent(DefaultSpeed, DefaultAcceleration);
        }
        if (StopTimer > 0f) StopTimer -= Time.deltaTime;
        var enemy = GetComponent<Enemy>();
        if (Agent.enabled) Agent.isStopped = StopTimer > 0f || (enemy != null && enemy.IsStunned());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDestination(Vector3 position)
    {
        if (Agent.isOnNavMesh) Agent.SetDestination(position);
    }

    public void ResetPath()
    {
        if (Agent.enabled) Agent.ResetPath();
    }

    public void Stop(float time)
    {
        StopTimer = time;
        if (Agent.enabled) Agent.isStopped = time > 0f;
    }

    public void Warp(Vector3 position)
    {
        Agent.Warp(position);
    }

    public void OverrideAgent(float speed, float acceleration, float time)
    {
        UpdateAgent(speed, acceleration);
        _overrideTimer = time;
    }

    public void UpdateAgent(float speed, float acceleration)
    {
        Agent.speed = speed;
        Agent.acceleration = acceleration;
    }

    public void Enable() => Agent.enabled = true;
    public void Disable() => Agent.enabled = false;
}

public class EnemyStateSpawn : MonoBehaviour
{
    public UnityEvent OnSpawn = new UnityEvent();
}

public class EnemyStateStunned : MonoBehaviour
{
    public Enemy enemy;
    public float stunTimer;
    public UnityEvent onStunnedStart = new UnityEvent();
    public UnityEvent onStunnedEnd = new UnityEvent();

    private void Awake()
    {
        if (enemy == null) enemy = GetComponent<Enemy>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(float time)
    {
        if (enemy.CurrentState == EnemyState.Despawn) return;
        var started = stunTimer <= 0f;
        stunTimer = Mathf.Max(stunTimer, time);
        enemy.CurrentState = EnemyState.Stunned;
        if (started) onStunnedStart.Invoke();
    }

    private void Update()
    {
        if (stunTimer <= 0f) return;
        stunTimer -= Time.deltaTime;
        if (stunTimer > 0f) return;
        stunTimer = 0f;
        if (enemy.CurrentState == EnemyState.Stunned) enemy.CurrentState = EnemyState.Roaming;
        onStunnedEnd.Invoke();
    }
}

/// <summary>Hearing: a noise within reach (scaled by rangeMultiplier) is reported to the enemy's brain.</summary>
public class EnemyStateInvestigate : MonoBehaviour
{
    public Enemy enemy;
    public float rangeMultiplier = 1f;
    public Vector3 onInvestigateTriggeredPosition;
    public bool onInvestigateTriggeredPathfindOnly;
    public UnityEvent onInvestigateTriggered = new UnityEvent();

    private void Awake()
    {
        if (enemy == null) enemy = GetComponent<Enemy>();
    }

    public void Set(Vector3 position, bool pathfindOnly)
    {
        if (enemy.IsStunned() || enemy.CurrentState is EnemyState.Spawn or EnemyState.Despawn) return;
        onInvestigateTriggeredPosition = position;
        onInvestigateTriggeredPathfindOnly = pathfindOnly;
        onInvestigateTriggered.Invoke();
    }
}

/// <summary>Generic roaming for enemies without their own brain: walks between level points.</summary>
public class EnemyStateRoaming : MonoBehaviour
{
    public Enemy enemy;
    private float _timer;

    private void Update()
    {
        if (enemy == null) enemy = GetComponent<Enemy>();
        if (!SemiFunc.IsMasterClientOrSingleplayer() || enemy.CurrentState != EnemyState.Roaming) return;
        _timer -= Time.deltaTime;
        if (_timer > 0f) return;
        _timer = Random.Range(5f, 10f);
        var point = SemiFunc.LevelPointGet(transform.position, 5f, 20f);
        if (point != null) enemy.NavMeshAgent.SetDestination(point.transform.position);
    }
}

/// <summary>The contact attack: while armed, a player touching the trigger is hurt once, unless something blocks.</summary>
public class EnemyTriggerAttack : MonoBehaviour
{
    public Enemy Enemy;
    public bool Attack;
    public int damage = 40;

    private void Awake()
    {
        if (Enemy == null) Enemy = GetComponent<Enemy>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerStay(Collider other)
    {
        if (!Attack || Enemy.IsStunned() || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        var player = other.GetComponentInParent<PlayerAvatar>();
        if (player == null || player.isDisabled || player.deadSet) return;
        var from = Enemy.CenterTransform != null ? Enemy.CenterTransform.position : transform.position + Vector3.up;
        if (EnemyWorld.Obstructed(from, other.bounds.center, Enemy, player)) return;
        Attack = false;
        player.playerHealth.HurtOther(damage, transform.position, false, SemiFunc.EnemyGetIndex(Enemy));
    }
}
