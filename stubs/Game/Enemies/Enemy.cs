// Stand-in for the host game's enemy core: Enemy, EnemyParent, EnemySetup, EnemyDirector and LevelPoint.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;

public enum EnemyState
{
    None, Spawn, Roaming, Investigate, ChaseBegin, Chase, ChaseEnd, AttackPrev, Attack, LookUnder, Stunned, Leave, Despawn
}

/// <summary>The controller: the state the generic parts share, and references to the enemy's parts.</summary>
public class Enemy : MonoBehaviour
{
    public EnemyState CurrentState = EnemyState.Despawn;
    public EnemyParent EnemyParent;
    public EnemyRigidbody Rigidbody;
    public bool HasRigidbody;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyVision Vision;
    public bool HasVision;
    public EnemyHealth Health;
    public bool HasHealth;
    public EnemyStateSpawn StateSpawn;
    public EnemyStateStunned StateStunned;
    public bool HasStateStunned;
    public EnemyStateInvestigate StateInvestigate;
    public bool HasStateInvestigate;
    public PhotonView PhotonView;
    public Transform CenterTransform;
    public Transform KillLookAtTransform;
    public PlayerAvatar TargetPlayerAvatar;
    public int TargetPlayerViewID;
    public float DisableChaseTimer;
    public float SpawnTimer;

    private void Awake()
    {
        if (EnemyParent == null) EnemyParent = GetComponentInParent<EnemyParent>(true);
        if (Rigidbody == null && EnemyParent != null) Rigidbody = EnemyParent.GetComponentInChildren<EnemyRigidbody>(true);
        NavMeshAgent = GetComponent<EnemyNavMeshAgent>();
        Vision = GetComponent<EnemyVision>();
        Health = GetComponent<EnemyHealth>();
        StateSpawn = GetComponent<EnemyStateSpawn>();
        StateStunned = GetComponent<EnemyStateStunned>();
        StateInvestigate = GetComponent<EnemyStateInvestigate>();
        PhotonView = GetComponent<PhotonView>();
        HasRigidbody = Rigidbody != null;
        HasVision = Vision != null;
        HasHealth = Health != null;
        HasStateStunned = StateStunned != null;
        HasStateInvestigate = StateInvestigate != null;
    }

    private void Update()
    {
        if (DisableChaseTimer > 0f) DisableChaseTimer -= Time.deltaTime;
        // A spawned enemy whose brain keeps its own states is roaming once it has come in.
        if (CurrentState == EnemyState.Spawn && (SpawnTimer -= Time.deltaTime) <= 0f) CurrentState = EnemyState.Roaming;
    }

    public bool IsStunned() => HasStateStunned && StateStunned.stunTimer > 0f;

    public void DisableChase(float time) => DisableChaseTimer = time;

    /// <summary>Moves the controller (onto the navmesh) and the body to a new place at once.</summary>
    public void EnemyTeleported(Vector3 position)
    {
        if (NavMeshAgent != null) NavMeshAgent.Warp(position);
        else transform.position = position;
        if (HasRigidbody) Rigidbody.Teleport();
    }
}

/// <summary>The enemy's root: spawns and despawns the "Enable" part and times its stay on the level.</summary>
public class EnemyParent : MonoBehaviour
{
    public string enemyName = "Enemy";
    public LocalizedString enemyNameLocalized;
    public Enemy Enemy;
    public GameObject EnableObject;
    public bool Spawned;
    public float SpawnedTimer;
    public float DespawnedTimer;
    public bool forceLeave;
    public EnemySetup setup;

    private void Awake()
    {
        if (Enemy == null) Enemy = GetComponentInChildren<Enemy>(true);
    }

    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (Spawned)
        {
            if (SpawnedTimer > 0f) SpawnedTimer -= Time.deltaTime;
            // Out of time, it leaves the players first and despawns once none is near.
            if (SpawnedTimer <= 0f)
            {
                if (EnemyWorld.NearestPlayerDistance(Enemy.transform.position) > 20f) Despawn();
                else forceLeave = true;
            }
            return;
        }
        if (EnemyDirector.instance == null || !SemiFunc.RunIsLevel()) return;
        DespawnedTimer -= Time.deltaTime;
        if (DespawnedTimer > 0f) return;
        var point = SemiFunc.LevelPointGetFurthestFromPlayer(Enemy.transform.position, 0f);
        if (point == null)
        {
            DespawnedTimer = 10f;
            return;
        }
        Enemy.transform.position = point.transform.position;
        Spawn();
    }

    /// <summary>Brings the enemy in where its controller stands; its spawn state tells its brain.</summary>
    public void Spawn()
    {
        if (Spawned) return;
        Spawned = true;
        forceLeave = false;
        SpawnedTimer = Random.Range(180f, 300f);
        if (EnableObject != null) EnableObject.SetActive(true);
        if (Enemy.HasHealth) Enemy.Health.Revive();
        if (Enemy.HasStateStunned) Enemy.StateStunned.stunTimer = 0f;
        var director = EnemyDirector.instance;
        if (director != null && !director.enemiesSpawned.Contains(this)) director.enemiesSpawned.Add(this);
        Enemy.CurrentState = EnemyState.Spawn;
        Enemy.StateSpawn.OnSpawn.Invoke();
    }

    public void Despawn()
    {
        if (!Spawned) return;
        Spawned = false;
        Enemy.CurrentState = EnemyState.Despawn;
        DespawnedTimer = Random.Range(60f, 120f);
        if (EnemyDirector.instance != null) EnemyDirector.instance.enemiesSpawned.Remove(this);
        if (EnableObject != null) EnableObject.SetActive(false);
    }

    public void SpawnedTimerSet(float time) => SpawnedTimer = time;

    private void OnDestroy()
    {
        if (EnemyDirector.instance != null) EnemyDirector.instance.enemiesSpawned.Remove(this);
    }
}

public class EnemySetup : ScriptableObject
{
    public enum Status { Enabled, Disabled }

    public Status status = Status.Enabled;
    public bool levelsCompletedCondition;
    public int levelsCompletedMin;
    public int levelsCompletedMax = 10;
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}

/// <summary>Keeps the enemy lists by difficulty and the spawned enemies, and spreads noises.</summary>
public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    public float spawnIdlePauseTimer;

    private void Awake() => instance = this;

    private void Start()
    {
        enemiesSpawned.RemoveAll(e => e == null);
    }

    private void Update()
    {
        if (spawnIdlePauseTimer > 0f) spawnIdlePauseTimer -= Time.deltaTime;
    }

    /// <summary>A noise: every spawned enemy that hears it (radius scaled by its hearing) investigates.</summary>
    public void SetInvestigate(Vector3 position, float radius, bool pathfindOnly = false)
    {
        foreach (var parent in enemiesSpawned.ToList())
        {
            var enemy = parent != null && parent.Spawned ? parent.Enemy : null;
            if (enemy == null || !enemy.HasStateInvestigate) continue;
            if (Vector3.Distance(enemy.transform.position, position) <= radius * enemy.StateInvestigate.rangeMultiplier)
                enemy.StateInvestigate.Set(position, pathfindOnly);
        }
    }
}

public class LevelPoint : MonoBehaviour
{
    public bool Truck;
    public bool inStartRoom;
}
