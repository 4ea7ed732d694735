// Stand-in for the host game's enemy brains: the robe (hands, chases and attacks), the animal and the slow walker's attack.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The robe: idles and roams between level points, investigates noises, chases a seen player and
/// strikes at arm's length by arming its EnemyTriggerAttack; leaves when told to.</summary>
public class EnemyRobe : MonoBehaviour
{
    public enum State
    {
        Spawn, Idle, Roam, Investigate, TargetPlayer, LookUnderStart, LookUnder, LookUnderAttack, LookUnderStop,
        Attack, StuckAttack, Leave, Stun, Despawn
    }

    public Enemy enemy;
    public State currentState = State.Despawn;
    public PlayerAvatar targetPlayer;
    public float attackRange = 1.5f;
    public float chaseSpeed = 3.5f;
    private EnemyTriggerAttack _attack;
    private float _stateTimer;
    private bool _stateImpulse;
    private float _lastSeen;
    private Vector3 _destination;

    private void Awake()
    {
        if (enemy == null) enemy = GetComponent<Enemy>();
        _attack = GetComponent<EnemyTriggerAttack>();
        GetComponent<EnemyStateSpawn>().OnSpawn.AddListener(OnSpawn);
        GetComponent<EnemyVision>().onVisionTriggered.AddListener(OnVision);
        GetComponent<EnemyHealth>().onDeath.AddListener(() => enemy.EnemyParent.Despawn());
        GetComponent<EnemyStateInvestigate>().onInvestigateTriggered.AddListener(OnInvestigate);
    }

    private void OnSpawn()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer() && SemiFunc.EnemySpawn(enemy)) SetState(State.Spawn);
    }

    private void OnVision()
    {
        var player = enemy.Vision.onVisionTriggeredPlayer;
        if (currentState == State.TargetPlayer && player == targetPlayer) _lastSeen = Time.time;
        if (currentState is not (State.Idle or State.Roam or State.Investigate) || enemy.DisableChaseTimer > 0f) return;
        targetPlayer = player;
        enemy.TargetPlayerAvatar = player;
        enemy.TargetPlayerViewID = player.photonView.ViewID;
        _lastSeen = Time.time;
        UpdateState(State.TargetPlayer);
    }

    private void OnInvestigate()
    {
        if (currentState is not (State.Idle or State.Roam or State.Investigate)) return;
        _destination = enemy.StateInvestigate.onInvestigateTriggeredPosition;
        UpdateState(State.Investigate);
        _stateImpulse = true;
    }

    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !enemy.EnemyParent.Spawned) return;
        if (enemy.IsStunned()) UpdateState(State.Stun);
        var entered = _stateImpulse;
        _stateImpulse = false;
        _stateTimer -= Time.deltaTime;
        switch (currentState)
        {
            case State.Spawn:
                if (entered) _stateTimer = 1f;
                if (_stateTimer <= 0f) UpdateState(State.Idle);
                break;
            case State.Idle:
                if (entered)
                {
                    _stateTimer = Random.Range(1f, 3f);
                    enemy.NavMeshAgent.ResetPath();
                }
                if (SemiFunc.EnemySpawnIdlePause()) break;
                if (_stateTimer <= 0f) UpdateState(State.Roam);
                if (SemiFunc.EnemyForceLeave(enemy)) UpdateState(State.Leave);
                break;
            case State.Roam:
                if (entered)
                {
                    _stateTimer = 15f;
                    var point = SemiFunc.LevelPointGet(transform.position, 5f, 15f) ?? SemiFunc.LevelPointGet(transform.position, 0f, 999f);
                    _destination = point != null ? point.transform.position : transform.position;
                }
                Walk(enemy.NavMeshAgent.DefaultSpeed);
                if (SemiFunc.EnemyForceLeave(enemy)) UpdateState(State.Leave);
                break;
            case State.Investigate:
                if (entered) _stateTimer = 15f;
                Walk(enemy.NavMeshAgent.DefaultSpeed);
                break;
            case State.Leave:
                if (entered)
                {
                    _stateTimer = 15f;
                    var point = SemiFunc.LevelPointGetPlayerDistance(transform.position, 20f, 50f) ?? SemiFunc.LevelPointGetFurthestFromPlayer(transform.position, 5f);
                    _destination = point != null ? point.transform.position : transform.position;
                    SemiFunc.EnemyLeaveStart(enemy);
                }
                Walk(enemy.NavMeshAgent.DefaultSpeed + 1f);
                break;
            case State.TargetPlayer:
                if (!TargetValid() || enemy.DisableChaseTimer > 0f || Time.time - _lastSeen > 4f)
                {
                    UpdateState(State.Leave);
                    break;
                }
                enemy.NavMeshAgent.SetDestination(targetPlayer.transform.position);
                enemy.NavMeshAgent.OverrideAgent(chaseSpeed, 10f, 0.2f);
                Face(targetPlayer.transform.position);
                var flat = targetPlayer.transform.position - transform.position;
                flat.y = 0f;
                if (flat.magnitude <= attackRange) UpdateState(State.Attack);
                break;
            case State.Attack:
            case State.LookUnderAttack:
            case State.StuckAttack:
                if (entered)
                {
                    _stateTimer = 1.5f;
                    enemy.NavMeshAgent.ResetPath();
                    if (_attack != null) _attack.Attack = true;
                }
                if (TargetValid()) Face(targetPlayer.transform.position);
                if (_stateTimer > 0f) break;
                if (_attack != null) _attack.Attack = false;
                UpdateState(TargetValid() ? State.TargetPlayer : State.Leave);
                break;
            case State.Stun:
                if (!enemy.IsStunned()) UpdateState(State.Idle);
                break;
        }
    }

    private bool TargetValid() => targetPlayer != null && !targetPlayer.isDisabled && !targetPlayer.deadSet;

    private void Walk(float speed)
    {
        enemy.NavMeshAgent.SetDestination(_destination);
        enemy.NavMeshAgent.OverrideAgent(speed, 10f, 0.2f);
        var agent = enemy.NavMeshAgent.Agent;
        if (agent.hasPath) Face(agent.steeringTarget);
        var flat = _destination - transform.position;
        flat.y = 0f;
        if (flat.magnitude < 1f || _stateTimer <= 0f) UpdateState(State.Idle);
    }

    private void Face(Vector3 point)
    {
        var direction = point - transform.position;
        direction.y = 0f;
        if (direction.sqrMagnitude < 0.01f) return;
        transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(direction), 360f * Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState(State _state)
    {
        if (_state != currentState) SetState(_state);
    }

    private void SetState(State _state)
    {
        currentState = _state;
        _stateImpulse = true;
        _stateTimer = 0f;
        if (_attack != null && _state is not (State.Attack or State.LookUnderAttack or State.StuckAttack)) _attack.Attack = false;
        enemy.CurrentState = _state switch
        {
            State.Spawn => EnemyState.Spawn,
            State.Investigate => EnemyState.Investigate,
            State.TargetPlayer => EnemyState.Chase,
            State.Attack or State.LookUnderAttack or State.StuckAttack => EnemyState.Attack,
            State.LookUnderStart or State.LookUnder or State.LookUnderStop => EnemyState.LookUnder,
            State.Leave => EnemyState.Leave,
            State.Stun => EnemyState.Stunned,
            State.Despawn => EnemyState.Despawn,
            _ => EnemyState.Roaming,
        };
    }
}

/// <summary>The animal: no hands; it only spawns, wanders through EnemyStateRoaming's kind of walk, and despawns on death.</summary>
public class EnemyAnimal : MonoBehaviour
{
    public Enemy enemy;

    private void Awake()
    {
        if (enemy == null) enemy = GetComponent<Enemy>();
        GetComponent<EnemyStateSpawn>().OnSpawn.AddListener(() => SemiFunc.EnemySpawn(enemy));
        GetComponent<EnemyHealth>().onDeath.AddListener(() => enemy.EnemyParent.Despawn());
    }
}

public class EnemyAnimalAnim : MonoBehaviour
{
    public EnemyAnimal enemyAnimal;
    public Animator animator;
}

public class SlowWalkerAttack : MonoBehaviour
{
    public Enemy enemy;
}
