/*
 * Runs the dealer enemy as a state machine ticked from Update. On the host, CurrentState selects
 * one StateX method per frame. Each method does one-time setup while _stateImpulse is set by
 * UpdateState, then counts down _stateTimer or checks the target to choose the next state. Vision
 * events move an idle, roaming or leaving dealer through Notice, Chase, Aim, Fire and Recover into
 * Leave, and Leave ends in Idle. UpdateState sends each change to the other clients, which only
 * mirror CurrentState. Every client finds the model lazily and drives its anger, aim point and
 * stun visuals from that shared state.
 */
using System.Collections.Generic;
using BuckshotRoulette.Core;
using BuckshotRoulette.Diagnostics;
using BuckshotRoulette.Items;
using BuckshotRoulette.Shells;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace BuckshotRoulette.Dealer;

/// <summary>
/// Дилер. Вся игровая логика выполняется только на клиенте-хосте (MasterClient/синглплеер),
/// решения доходят до остальных через PhotonView RPC. Модель без анимаций управляется через
/// <see cref="DealerVisual"/> (прикрепляется к корню врага уже после прогрузки его префаба).
/// </summary>
internal sealed class EnemyDealer : MonoBehaviour
{
    /// <summary>
    /// UpdateStateRPC sends the member as an int and casts it back, so every client must have the
    /// same member order.
    /// </summary>
    public enum State
    {
        Inactive, Spawn, Idle, Roam, Notice, Chase, Aim, Recover, Leave, Stun
    }

    /// <summary>
    /// Written by UpdateState on the host and by UpdateStateRPC elsewhere; IsAngry, and through it
    /// the visuals, is derived from it on every client.
    /// </summary>
    public State CurrentState;

    private Enemy _enemy;
    private PhotonView _view;
    private DealerVisual _visual;

    /// <summary>
    /// Zeroed on each transition and reloaded by the entering state's setup branch; Chase never
    /// reads it.
    /// </summary>
    private float _stateTimer;
    /// <summary>
    /// Set by UpdateState so that the new state's next tick runs its one-time setup; each state
    /// clears it inside that setup.
    /// </summary>
    private bool _stateImpulse;
    /// <summary>
    /// Shared by Roam and Leave. When neither finds a usable point, the previous value is kept.
    /// </summary>
    private Vector3 _destination;

    /// <summary>
    /// Host-side target, set by OnVision. It is cleared on entering Stun or Leave and every frame
    /// while the dealer's target is cuffed.
    /// </summary>
    private PlayerAvatar _target;
    /// <summary>
    /// Counts continuous seconds without line of sight during Chase.
    /// </summary>
    private float _lostSightTimer;
    /// <summary>
    /// Maps a player's PhotonView ID to the Time.time until which OnVision ignores that player.
    /// Each shot overwrites the entry, and entries are never removed.
    /// </summary>
    private readonly Dictionary<int, float> _ignoreUntil = [];

    private float _visionLogTimer;
    /// <summary>
    /// Reused buffer for RaycastNonAlloc in SightBlocker; hits beyond 16 are not stored, and the
    /// stored hits are not sorted by distance.
    /// </summary>
    private readonly RaycastHit[] _sightHits = new RaycastHit[16];

    private const float AimBelowEyes = 0.3f; // целимся чуть ниже обзорной точки игрока (в грудь, а не в лоб)
    /// <summary>
    /// Velocity-change magnitudes for the knock-over impulse in ApplyStun: angular spin and
    /// horizontal push.
    /// </summary>
    private const float TumbleSpin = 4f;
    private const float TumblePush = 0.6f;

    /// <summary>
    /// Local copy of the game's stun flag; Update compares the two each frame and calls ApplyStun
    /// when they differ.
    /// </summary>
    private bool _stunned;
    private DealerPhysics _physics;
    private CapsuleCollider[] _colliders; // 0 — тело, 1.. — руки (коллайдеры с предметов и рук)
    private bool _collidersPending;       // отложенное восстановление коллайдеров после стояния дилера
    /// <summary>
    /// Seconds since the current restore began, checked against CollidersTimeout.
    /// </summary>
    private float _collidersPendingTime;
    /// <summary>
    /// Seconds accumulated toward the next debug stun.
    /// </summary>
    private float _stunTestTimer;

    public bool IsAngry => CurrentState is State.Notice or State.Chase or State.Aim or State.Recover;

    /// <summary>
    /// The spawn, death and vision listeners require those components on this GameObject; if one is
    /// absent, GetComponent returns null and the AddListener access throws.
    /// </summary>
    private void Awake()
    {
        _enemy = GetComponent<Enemy>();
        _view = GetComponent<PhotonView>();
        GetComponent<EnemyStateSpawn>().OnSpawn.AddListener(OnSpawn);
        GetComponent<EnemyHealth>().onDeath.AddListener(OnDeath);
        GetComponent<EnemyVision>().onVisionTriggered.AddListener(OnVision);
    }

    private void Update()
    {
        // Модель может появиться позже самого врага, поэтому ищем её в Update до появления.
        if (_visual == null && _enemy.Rigidbody != null)
        {
            // Runs only until _visual is found, so _physics and _colliders are captured in the
            // same frame. A missing DealerPhysics leaves _physics null, and ApplyStun then skips
            // it.
            _visual = _enemy.Rigidbody.GetComponentInChildren<DealerVisual>(true);
            _physics = _enemy.Rigidbody.GetComponent<DealerPhysics>();
            _colliders = _enemy.Rigidbody.GetComponentsInChildren<CapsuleCollider>(true);
        }

        if (_visual != null)
        {
            // Runs on every client; anger comes from the mirrored CurrentState.
            _visual.SetAngry(IsAngry);
            //На хосте целимся по актуальной цели;
            //у остальных _target может быть устаревшим — там берём то, что пришло по Photon.
            PlayerAvatar aimTarget = SemiFunc.IsMasterClientOrSingleplayer() ? _target : _enemy.TargetPlayerAvatar;
            // The aim point is the vision target lowered by AimBelowEyes, so eyes at y = 1.6 give
            // 1.3. Passing null releases the aim when the dealer is calm or has no target.
            _visual.SetAimTarget(IsAngry && aimTarget != null
                ? aimTarget.PlayerVisionTarget.VisionTransform.position + (Vector3.down * AimBelowEyes)
                : null);
        }

        // У клиентов флаг оглушения не синхронизируется игрой — следим за ним здесь.
        if (_visual != null && _enemy.IsStunned() != _stunned)
            ApplyStun(_enemy.IsStunned());

        // Отложенное включение коллайдеров: они включаются только когда дилер встал.
        if (_collidersPending)
            RestoreCollidersWhenUpright();

        // Everything below is host-only: debug helpers, AI decisions and transitions.
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return;

        if (Settings.DiagnosticsEnabled.Value)
            DebugVision();

        if (Settings.DealerStunTest.Value)
            DebugStun();

        // Оглушение могло прийти извне — переходим в состояние Stun.
        if (_stunned && CurrentState != State.Stun)
            UpdateState(State.Stun);

        // Связанный игрок для дилера — как будто его не существует: патруль, никаких выстрелов и хода.
        // Запомненная цель сбрасывается, чтобы заново заметить игрока.
        if (CuffedEnemy.IsTargetCuffed(_enemy) && !_stunned)
        {
            // Dropping the target means OnVision must pick the player up again once the cuffs are
            // gone.
            _target = null;
            // When the state is already Roam, UpdateState ignores the call, so Roam's setup does
            // not rerun every frame.
            if (CurrentState is not State.Spawn and not State.Stun and not State.Leave)
                UpdateState(State.Roam);
            // Spawn, Stun and Leave fall through to the switch so that they finish.
            if (CurrentState == State.Roam)
            {
                StateRoam();
                return;
            }
        }

        // Exactly one state handler runs per host frame.
        switch (CurrentState)
        {
            case State.Spawn: StateSpawn(); break;
            case State.Idle: StateIdle(); break;
            case State.Roam: StateRoam(); break;
            case State.Notice: StateNotice(); break;
            case State.Chase: StateChase(); break;
            case State.Aim: StateAim(); break;
            case State.Recover: StateRecover(); break;
            case State.Leave: StateLeave(); break;
            case State.Stun: StateStun(); break;
        }
    }

    /// <summary>
    /// Runs on every client whenever the observed stun flag flips. Only the host applies the tumble
    /// impulse.
    /// </summary>
    private void ApplyStun(bool stunned)
    {
        _stunned = stunned;
        _visual.SetStunned(stunned);

        if (_physics != null)
            _physics.SetStunned(stunned);

        if (stunned)
        {
            // A new stun cancels any pending restore, so the arm colliders are not turned back on
            // while the dealer is falling.
            _collidersPending = false;
            //Дилер лежит: руки (дробовик и т.п.) выключаются, чтобы не упереться в пол.
            //Тело (индекс 0) остаётся включённым.
            for (int i = 1; i < _colliders.Length; i++)
                _colliders[i].enabled = false;

            //Толчок, от которого дилер опрокидывается.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                // The push is flattened to the horizontal before normalizing. A near-vertical
                // sample normalizes to zero, and then only the torque acts.
                var rb = _enemy.Rigidbody.rb;
                Vector3 dir = Random.insideUnitSphere;
                dir.y = 0;
                rb.AddTorque(Random.onUnitSphere * TumbleSpin, ForceMode.VelocityChange);
                rb.AddForce(dir.normalized * TumblePush, ForceMode.VelocityChange);
            }
        }
        else
        {
            //Коллайдеры рук возвращаются только когда дилер действительно встал.
            _collidersPending = true;
            // Restarts the timeout so that it counts from this recovery.
            _collidersPendingTime = 0f;
        }

        Plugin.Log.LogInfo(stunned
            ? "Дилер оглушён: роняет дробовик, закрывает лицо"
            : "Дилер пришёл в себя");
    }

    private const float UprightAngle = 25f;   // считаем дилера «стоящим», когда наклон от вертикали меньше
    private const float CollidersTimeout = 3f; // страховка: включить коллайдеры даже если не встал

    /// <summary>
    /// Called each frame while a restore is pending. It re-enables the arm colliders once the body
    /// tilts less than UprightAngle and stands more than 0.5 m above the controller, or after
    /// CollidersTimeout seconds in any case. For example, a tilt of 10° with the body only 0.3 m up
    /// keeps waiting until 3 s have passed.
    /// </summary>
    private void RestoreCollidersWhenUpright()
    {
        _collidersPendingTime += Time.deltaTime;

        Transform t = _enemy.Rigidbody.transform;
        bool uprightTilt = Vector3.Angle(t.up, Vector3.up) < UprightAngle;
        bool risenAboveController = (t.position.y - transform.position.y) > 0.5f;

        if (!((uprightTilt && risenAboveController) || _collidersPendingTime >= CollidersTimeout))
            return; // ещё не встал

        _collidersPending = false;
        for (int i = 1; i < _colliders.Length; i++)
            _colliders[i].enabled = true;

        Plugin.Log.LogInfo($"Дилер встал за {_collidersPendingTime:F1} с (наклон {Vector3.Angle(t.up, Vector3.up):F0}°): коллайдеры рук включены");
    }

    /// <summary>
    /// Drops the target once on entry. The exit depends only on ApplyStun clearing _stunned, which
    /// follows the game's stun flag.
    /// </summary>
    private void StateStun()
    {
        //Оглушённый ничего не делает — по таймеру стана возвращаемся в обычный цикл.
        if (_stateImpulse)
        {
            _stateImpulse = false;
            _target = null;
        }

        if (!_stunned)
            UpdateState(State.Idle);
    }

    /// <summary>
    /// Every 20 s stuns the dealer for 5 s. The timer keeps running during the stun, so the gap
    /// between stuns is 15 s.
    /// </summary>
    private void DebugStun()
    {
        _stunTestTimer += Time.deltaTime;
        if (_stunTestTimer < 20f)
            return;

        _stunTestTimer = 0f;
        Plugin.Log.LogInfo("DebugStun: оглушаю дилера на 5 с");
        _enemy.StateStunned.Set(5f); //враг берёт состояние с MasterClient — запуск только на хосте
    }

    /// <summary>
    /// Holds for 1 s after spawning, then goes to Idle.
    /// </summary>
    private void StateSpawn()
    {
        if (_stateImpulse)
        {
            _stateImpulse = false;
            _stateTimer = 1f;
        }

        _stateTimer -= Time.deltaTime;
        if (_stateTimer <= 0)
            UpdateState(State.Idle);
    }

    /// <summary>
    /// Clears the path and warps the agent onto the physics body, so navigation starts from where
    /// the body really is. It then waits a random 0.5–2 s before Roam.
    /// </summary>
    private void StateIdle()
    {
        if (_stateImpulse)
        {
            _enemy.NavMeshAgent.ResetPath();
            _enemy.NavMeshAgent.Warp(_enemy.Rigidbody.transform.position);
            _stateTimer = Random.Range(0.5f, 2f);
            _stateImpulse = false;
        }

        // While this pause is active, both the countdown and the force-leave check are skipped.
        if (SemiFunc.EnemySpawnIdlePause())
            return;

        _stateTimer -= Time.deltaTime;
        if (_stateTimer <= 0)
            UpdateState(State.Roam);

        // Checked after the timer, so if both trigger in one frame the later call wins and the
        // state becomes Leave.
        if (SemiFunc.EnemyForceLeave(_enemy))
            UpdateState(State.Leave);
    }

    /// <summary>
    /// Picks a level point 8–30 m away, or any point up to 999 m as a fallback. It adds a random
    /// offset within 3 m and snaps it to the NavMesh within 5 m. It requires ground on the Default
    /// layer within 5 m below.
    /// </summary>
    private void StateRoam()
    {
        if (_stateImpulse)
        {
            _enemy.NavMeshAgent.ResetPath();
            _enemy.NavMeshAgent.Warp(_enemy.Rigidbody.transform.position);

            LevelPoint level = SemiFunc.LevelPointGet(transform.position, 8f, 30f)
                               ?? SemiFunc.LevelPointGet(transform.position, 0f, 999f);
            if (level != null && NavMesh.SamplePosition(level.transform.position + (Random.insideUnitSphere * 3f), out var navHit, 5f, NavMesh.AllAreas)
                && Physics.Raycast(navHit.position, Vector3.down, 5f, LayerMask.GetMask("Default")))
            {
                _destination = navHit.position;
            }

            _stateTimer = 8f;
            _stateImpulse = false;
        }

        // The destination and the agent speed are reapplied every frame.
        _enemy.NavMeshAgent.SetDestination(_destination);
        _enemy.NavMeshAgent.OverrideAgent(Settings.DealerSpeed.Value, 14f, 0.25f);

        // Таймер патруля идёт, только пока дилер стоит на месте дольше 2 с.
        if (_enemy.Rigidbody.notMovingTimer > 2f)
            _stateTimer -= Time.deltaTime;

        // Roam ends after 8 s of counted stuck time, or within 1.2 m of the destination.
        if (_stateTimer <= 0f || Vector3.Distance(transform.position, _destination) < 1.2f)
            UpdateState(State.Idle);

        if (SemiFunc.EnemyForceLeave(_enemy))
            UpdateState(State.Leave);
    }

    /// <summary>
    /// Turns toward the target for 0.5 s, then chases. If the target becomes invalid, it leaves
    /// instead.
    /// </summary>
    private void StateNotice()
    {
        if (_stateImpulse)
        {
            _stateImpulse = false;
            _stateTimer = 0.5f;
        }

        if (!TargetValid())
        {
            UpdateState(State.Leave);
            return;
        }

        _enemy.NavMeshAgent.ResetPath();
        _enemy.NavMeshAgent.Stop(0.1f);
        FaceTarget();

        _stateTimer -= Time.deltaTime;
        if (_stateTimer <= 0)
        {
            _enemy.NavMeshAgent.Stop(0);
            UpdateState(State.Chase);
        }
    }

    /// <summary>
    /// Follows the target at chase speed. It switches to Aim when the target is both visible and
    /// within shoot range.
    /// </summary>
    private void StateChase()
    {
        if (_stateImpulse)
        {
            _stateImpulse = false;
            _lostSightTimer = 0f;
        }

        if (!TargetValid())
        {
            UpdateState(State.Leave);
            return;
        }

        _enemy.NavMeshAgent.SetDestination(_target.transform.position);
        _enemy.NavMeshAgent.OverrideAgent(Settings.DealerChaseSpeed.Value, 16f, 0.25f);

        bool sees = HasLineOfSight(_target);
        float distance = Vector3.Distance(transform.position, _target.transform.position);

        if (sees && distance <= Settings.DealerShootRange.Value)
        {
            UpdateState(State.Aim);
            return;
        }

        // Any frame with sight resets the counter, so only 6 s of continuous lost sight ends the
        // chase. If the target is lost for 5 s, seen briefly and lost again, the count starts over
        // from zero.
        _lostSightTimer = sees ? 0f : _lostSightTimer + Time.deltaTime;
        if (_lostSightTimer > 6f)
            UpdateState(State.Leave);
    }

    /// <summary>
    /// Halts, faces the target and counts down DealerAimTime. Aim is entered at shoot range but
    /// dropped only beyond 1.4 times it; with a range of 10 m, the dealer keeps aiming out to 14 m.
    /// </summary>
    private void StateAim()
    {
        if (_stateImpulse)
        {
            _stateImpulse = false;
            _stateTimer = Settings.DealerAimTime.Value;
        }

        if (!TargetValid())
        {
            UpdateState(State.Leave);
            return;
        }

        _enemy.NavMeshAgent.ResetPath();
        _enemy.NavMeshAgent.Stop(0.1f);
        FaceTarget();

        float distance = Vector3.Distance(transform.position, _target.transform.position);
        if (!HasLineOfSight(_target) || distance > Settings.DealerShootRange.Value * 1.4f)
        {
            _enemy.NavMeshAgent.Stop(0);
            UpdateState(State.Chase);
            return;
        }

        _stateTimer -= Time.deltaTime;
        // Fire switches to Recover, so each Aim produces at most one shot.
        if (_stateTimer <= 0f)
            Fire(_target);
    }

    /// <summary>
    /// Stands still for 1.2 s after a shot, then leaves.
    /// </summary>
    private void StateRecover()
    {
        if (_stateImpulse)
        {
            _stateImpulse = false;
            _stateTimer = 1.2f;
        }

        _enemy.NavMeshAgent.ResetPath();
        _enemy.NavMeshAgent.Stop(0.1f);

        _stateTimer -= Time.deltaTime;
        if (_stateTimer <= 0)
        {
            _enemy.NavMeshAgent.Stop(0);
            UpdateState(State.Leave);
        }
    }

    /// <summary>
    /// Setup chooses a point 25–50 m from players, falling back to the point furthest from a
    /// player. It returns right after setup, so movement starts on the next frame.
    /// </summary>
    private void StateLeave()
    {
        if (_stateImpulse)
        {
            LevelPoint far = SemiFunc.LevelPointGetPlayerDistance(transform.position, 25f, 50f)
                             ?? SemiFunc.LevelPointGetFurthestFromPlayer(transform.position, 5f);

            if (far != null)
                _destination = far.transform.position;
            else
            {
                // Точки для ухода нет — сбрасываем таймер появления.
                _enemy.EnemyParent.SpawnedTimerSet(0f);
            }

            _stateTimer = 10f;
            _stateImpulse = false;
            _target = null;
            SemiFunc.EnemyLeaveStart(_enemy);
            return;
        }

        _enemy.NavMeshAgent.SetDestination(_destination);
        // Leaving moves 1 unit faster than roaming.
        _enemy.NavMeshAgent.OverrideAgent(Settings.DealerSpeed.Value + 1f, 14f, 0.25f);

        // Таймер ухода идёт, только пока дилер стоит на месте дольше 2 с.
        if (_enemy.Rigidbody.notMovingTimer > 2f)
            _stateTimer -= Time.deltaTime;

        // Leave ends in Idle after 10 s of counted stuck time or on arrival within 1.2 m.
        if (_stateTimer <= 0f || Vector3.Distance(transform.position, _destination) < 1.2f)
            UpdateState(State.Idle);
    }

    /// <summary>
    /// Order of steps: draw a shell, set the retarget cooldown, play the effects, apply damage,
    /// make noise, then enter Recover. In multiplayer, RpcTarget.All includes the host; in
    /// singleplayer, ShotRPC is called directly.
    /// </summary>
    private void Fire(PlayerAvatar target)
    {
        bool live = ShellPool.Take();

        // Until this time, OnVision ignores the player who was just shot at.
        _ignoreUntil[target.photonView.ViewID] = Time.time + Settings.DealerRetargetCooldown.Value;

        if (GameManager.Multiplayer())
            _view.RPC(nameof(ShotRPC), RpcTarget.All, live);
        else
            ShotRPC(live, default);

        if (live)
            HurtPlayer(target);

        MakeNoise();
        Plugin.Log.LogInfo($"Дилер выстрелил в {target.playerName}: {(live ? "БОЕВОЙ" : "холостой")}");

        UpdateState(State.Recover);
    }

    /// <summary>
    /// A PlayerDamage setting of 100 or more deals at least the player's max health: 100 against
    /// 150 max health deals 150, while a setting of 40 deals 40.
    /// </summary>
    private void HurtPlayer(PlayerAvatar target)
    {
        PlayerHealth health = target.playerHealth;
        int damage = Settings.PlayerDamage.Value >= 100
            ? Mathf.Max(Settings.PlayerDamage.Value, health.maxHealth)
            : Settings.PlayerDamage.Value;
        health.HurtOther(damage, Vector3.zero, false, SemiFunc.EnemyGetIndex(_enemy));
    }

    /// <summary>
    /// Makes noise at a random horizontal point 8–14 m from the dealer rather than at the dealer.
    /// If the sampled offset is near vertical, it normalizes to zero and the point falls on the
    /// dealer.
    /// </summary>
    private void MakeNoise()
    {
        Vector3 offset = Random.insideUnitSphere;
        offset.y = 0f;
        Vector3 pos = transform.position + (offset.normalized * Random.Range(8f, 14f));
        EnemyDirector.instance.SetInvestigate(pos, Settings.DealerShotNoiseRadius.Value);
    }

    /// <summary>Игрок попал по дилеру оружием: дробью, пулей, ближним боем или шокером (вызывается на MasterClient).</summary>
    public void OnWeaponHit(bool live, bool fresh)
    {
        // Hits not marked fresh are ignored entirely.
        if (!fresh)
            return;

        Plugin.Log.LogInfo($"Игрок попал по дилеру: патрон {(live ? "БОЕВОЙ" : "холостой")}");
        // Live hits return without action here.
        if (live)
            return;

        // Холостой на дилере не действует: урона и оглушения нет, только щелчок.
        Plugin.Log.LogInfo("Холостой: урон, оглушение и толчок по дилеру заблокированы");
        // Every client plays the blocked-shot click.
        if (GameManager.Multiplayer())
            _view.RPC(nameof(BlockedRPC), RpcTarget.All);
        else
            BlockedRPC();
    }

    /// <summary>
    /// On the host, the dealer enters Spawn only if EnemySpawn succeeds, and only then is a pending
    /// debug point used and cleared. ShellPool.ShowCurrent runs on the host either way.
    /// </summary>
    public void OnSpawn()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            if (SemiFunc.EnemySpawn(_enemy))
            {
                UpdateState(State.Spawn);
                //DebugSpawn: если задана тестовая точка, переносим дилера туда.
                if (BuckshotRoulette.Diagnostics.DebugSpawner.PendingDealerPoint is Vector3 pending)
                {
                    BuckshotRoulette.Diagnostics.DebugSpawner.PendingDealerPoint = null;
                    _enemy.EnemyTeleported(pending);
                    Plugin.Log.LogInfo($"DebugSpawn: дилер перенесён в тестовую точку карты {pending}");
                }
            }

            ShellPool.ShowCurrent();
        }

        Plugin.Log.LogInfo($"Дилер появился: {transform.position}");
    }

    /// <summary>
    /// Shakes the camera around the death spot, then despawns the enemy's parent.
    /// </summary>
    public void OnDeath()
    {
        GameDirector.instance.CameraShake.ShakeDistance(3f, 3f, 8f, transform.position, 0.5f);
        GameDirector.instance.CameraImpact.ShakeDistance(3f, 3f, 8f, transform.position, 0.1f);
        _enemy.EnemyParent.Despawn();
    }

    /// <summary>
    /// Targets are accepted only from Idle, Roam or Leave, so a leaving dealer can still pick up a
    /// new player. The choice is copied into the Enemy's target fields, which the Update aim code
    /// on other clients reads.
    /// </summary>
    public void OnVision()
    {
        // Связанного игрока дилер целью не берёт — как будто его не существует
        if (CuffedEnemy.IsTargetCuffed(_enemy))
            return;

        if (CurrentState is not State.Idle and not State.Roam and not State.Leave)
            return;

        PlayerAvatar player = _enemy.Vision.onVisionTriggeredPlayer;
        if (player == null || player.isDisabled || player.deadSet)
            return;

        // A player with no entry has no cooldown.
        if (_ignoreUntil.TryGetValue(player.photonView.ViewID, out float until) && Time.time < until)
            return; // после выстрела по этому игроку — временно игнорируем

        _target = player;
        _enemy.TargetPlayerAvatar = player;
        _enemy.TargetPlayerViewID = player.photonView.ViewID;
        Plugin.Log.LogInfo($"Дилер заметил {player.playerName}");

        UpdateState(State.Notice);
    }

    /// <summary>
    /// Every 2 s, logs vision data about the local PlayerAvatar.instance.
    /// </summary>
    private void DebugVision()
    {
        _visionLogTimer += Time.deltaTime;
        if (_visionLogTimer < 2f)
            return;

        _visionLogTimer = 0f;

        EnemyVision vision = _enemy.Vision;
        PlayerAvatar player = PlayerAvatar.instance;
        if (vision == null || player == null)
            return;

        Vector3 from = vision.VisionTransform.position;
        Vector3 to = player.PlayerVisionTarget.VisionTransform.position;
        // Dot is 1 when the player is straight ahead, 0 when perpendicular and negative when
        // behind.
        float dot = Vector3.Dot(vision.VisionTransform.forward, (to - from).normalized);
        vision.VisionsTriggered.TryGetValue(player.photonView.ViewID, out int count);
        Transform blocker = SightBlocker(player);
        string losInfo = blocker == null
            ? "да"
            : $"нет ({blocker.name}, tag={blocker.tag}, layer={LayerMask.LayerToName(blocker.gameObject.layer)})";

        Plugin.Log.LogInfo(
            $"DealerVision: состояние={CurrentState}, enemyState={_enemy.CurrentState}, игроков в зрении={vision.VisionsTriggered.Count}, " +
            $"счётчик={count}/{vision.VisionsToTrigger}, дистанция={Vector3.Distance(from, to):F1}/{vision.VisionDistance:F1} м, " +
            $"dot={dot:F2}, видит={losInfo}, отключено={vision.DisableTimer:F2}");

        // Высота элементов модели относительно контроллера.
        if (_visual != null)
        {
            float baseY = transform.position.y;
            Plugin.Log.LogInfo(
                $"DealerHeight: над контроллером: тело={_enemy.Rigidbody.transform.position.y - baseY:F2}, " +
                $"корень модели={_visual.transform.position.y - baseY:F2}, голова={(_visual.Head != null ? _visual.Head.position.y - baseY : 0f):F2}, " +
                $"дуло={(_visual.Muzzle != null ? _visual.Muzzle.position.y - baseY : 0f):F2}; " +
                $"ступни игрока={player.transform.position.y - baseY:F2}; " +
                $"масштаб корня={_visual.transform.lossyScale.y:F2}");
        }
    }

    /// <summary>
    /// A target is valid only if it exists and is neither disabled nor dead.
    /// </summary>
    private bool TargetValid()
        => _target != null && !_target.isDisabled && !_target.deadSet;

    private bool HasLineOfSight(PlayerAvatar player)
        => SightBlocker(player) == null;

    /// <summary>
    /// Casts from the dealer's vision point to the player's vision point, with the ray length equal
    /// to the gap, so objects behind the player are ignored. It skips the dealer's own body,
    /// Player-tagged objects, the target's hierarchy and any object under a PlayerTumble. It
    /// returns the nearest remaining hit, or null when sight is clear.
    /// </summary>
    private Transform SightBlocker(PlayerAvatar player)
    {
        Vector3 from = _enemy.Vision.VisionTransform.position;
        Vector3 to = player.PlayerVisionTarget.VisionTransform.position;
        Vector3 dir = to - from;

        // Ближайший препятствующий объект; триггеры пропускаются.
        int hits = Physics.RaycastNonAlloc(
            from,
            dir.normalized,
            _sightHits,
            dir.magnitude,
            SemiFunc.LayerMaskGetVisionObstruct(),
            QueryTriggerInteraction.Ignore);

        Transform nearest = null;
        float nearestDistance = float.MaxValue;
        for (int i = 0; i < hits; i++)
        {
            RaycastHit hit = _sightHits[i];
            Transform t = hit.transform;
            if (t.GetComponentInParent<EnemyRigidbody>() == _enemy.Rigidbody || t.CompareTag("Player")
                || t.GetComponentInParent<PlayerAvatar>() == player
                || t.GetComponentInParent<PlayerTumble>() != null)
                continue;

            if (hit.distance < nearestDistance)
            {
                nearestDistance = hit.distance;
                nearest = t;
            }
        }

        return nearest;
    }

    /// <summary>
    /// Turns only around the vertical axis, blending by 12 × deltaTime per frame, which is about
    /// 0.2 at 60 fps. It does nothing when the target is within 0.1 m horizontally.
    /// </summary>
    private void FaceTarget()
    {
        Vector3 direction = _target.transform.position - transform.position;
        direction.y = 0;
        if (direction.sqrMagnitude < 0.01f)
            return;

        transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(direction), 12f * Time.deltaTime);
    }

    /// <summary>
    /// Calls from non-host clients and calls to the current state are ignored, so re-entering a
    /// state never reruns its setup.
    /// </summary>
    private void UpdateState(State next)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || next == CurrentState)
            return;

        _stateTimer = 0;
        _stateImpulse = true;
        CurrentState = next;

        // Sent to Others because the host has already set the state.
        if (GameManager.Multiplayer())
            _view.RPC(nameof(UpdateStateRPC), RpcTarget.Others, (int)next);
    }

    [PunRPC]
    private void UpdateStateRPC(int next, PhotonMessageInfo info = default)
    {
        // The state is applied only when MasterOnlyRPC accepts the sender.
        if (SemiFunc.MasterOnlyRPC(info))
            CurrentState = (State)next;
    }

    [PunRPC]
    private void ShotRPC(bool live, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info))
            return;

        if (_visual != null)
            _visual.Recoil();

        // Falls back to the controller's transform when the model or its muzzle is not found.
        Transform muzzle = _visual != null && _visual.Muzzle != null ? _visual.Muzzle : transform;
        if (live)
            GunFx.Fire(muzzle);
        else
            GunFx.Blank(muzzle);
    }

    [PunRPC]
    private void BlockedRPC(PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info))
            return;

        // Plays the click 1.2 m above the controller's position.
        GunFx.Click(transform.position + Vector3.up * 1.2f);
    }
}
