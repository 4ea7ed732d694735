/*
 * Pushes nearby enemies away from a point and walks each one to a navmesh spot on the far side,
 * then gives control back. On the host or in singleplayer, Pulse filters spawned enemies by scaled
 * distance and state, and TryTarget finds a reachable point away from the source. Pulse then adds
 * or reuses a JammerRetreat component and calls Begin on it. Begin records the enemy's agent and
 * its found controllers in two static ownership maps. The two Harmony patches below read those
 * maps: one skips the controllers' own ticks, and the other rewrites every SetDestination to the
 * retreat point. LateUpdate then drives the agent each frame until arrival, a stall, the deadline
 * or death. Finish removes the entries, restores the agent's speed and moves the controllers to
 * their resume state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BuckshotRoulette.Logic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace BuckshotRoulette.Items;

/// <summary>
/// The high execution order makes this LateUpdate run after scripts with lower order values, so
/// Drive's overrides come late in the frame.
/// </summary>
[DefaultExecutionOrder(9000)]
internal sealed class JammerRetreat : MonoBehaviour
{
    /// <summary>
    /// Returns how many enemies were given a retreat. It returns zero on clients or when no
    /// EnemyDirector exists.
    /// </summary>
    public static int Pulse(Vector3 source, float radius)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || EnemyDirector.instance == null)
        {
            return 0;
        }

        var redirected = 0;
        foreach (var parent in EnemyDirector.instance.enemiesSpawned)
        {
            var enemy = parent != null && parent.Spawned ? parent.Enemy : null;
            if (enemy == null || !enemy.HasStateInvestigate || enemy.StateInvestigate == null || enemy.StateInvestigate.rangeMultiplier <= 0.0f)
            {
                continue;
            }

            // Distance is divided by the investigate range multiplier, so a larger multiplier
            // widens the reach. With radius 10, an enemy at 18 m with multiplier 2 gives 9 and is
            // taken. An enemy at 6 m with multiplier 0.5 gives 12 and is skipped.
            if (Vector3.Distance(source, enemy.transform.position) / enemy.StateInvestigate.rangeMultiplier > radius)
            {
                continue;
            }

            if (enemy.CurrentState is EnemyState.Despawn or EnemyState.Spawn)
            {
                continue;
            }

            if (enemy.HasHealth && enemy.Health.healthCurrent <= 0)
            {
                continue;
            }

            // Each enemy is guarded on its own, so one failure only logs a warning and the loop
            // goes on to the next enemy.
            try
            {
                if (!TryTarget(enemy, source, out var target))
                {
                    continue;
                }

                // A second pulse reuses the existing component, and Begin then only replaces the
                // target and deadline.
                var retreat = enemy.GetComponent<JammerRetreat>() ?? enemy.gameObject.AddComponent<JammerRetreat>();
                retreat.Begin(target);
                redirected++;
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Глушилка: не удалось направить " + enemy.name + ": " + exception.Message);
            }
        }

        return redirected;
    }

    /// <summary>
    /// Fails when the agent can't move, or when no on-mesh point reachable by a complete path lies
    /// clearly away from the source.
    /// </summary>
    private static bool TryTarget(Enemy enemy, Vector3 source, out Vector3 target)
    {
        target = default;
        var agent = enemy.NavMeshAgent != null ? enemy.NavMeshAgent.Agent : null;
        if (agent == null || !agent.enabled || !agent.isOnNavMesh || enemy.IsStunned())
        {
            return false;
        }

        var body = enemy.HasRigidbody && enemy.Rigidbody != null ? enemy.Rigidbody.transform.position : enemy.transform.position;
        var retreatPoint = Retreat.Target(new System.Numerics.Vector3(body.x, body.y, body.z), new System.Numerics.Vector3(source.x, source.y, source.z));
        if (retreatPoint is null)
        {
            return false;
        }

        var desired = new Vector3(retreatPoint.Value.X, retreatPoint.Value.Y, retreatPoint.Value.Z);
        // The body must sit within 1 m of the navmesh, or there is no start point for the ray and
        // path checks.
        if (!NavMesh.SamplePosition(body, out var origin, 1.0f, agent.areaMask))
        {
            return false;
        }

        // If the straight navmesh ray meets an edge, the goal is pulled back 0.05 m from the hit
        // toward the start, so it stays inside the mesh.
        if (NavMesh.Raycast(origin.position, desired, out var wall, agent.areaMask))
        {
            desired = Vector3.MoveTowards(wall.position, origin.position, 0.05f);
        }

        if (!NavMesh.SamplePosition(desired, out var destination, 0.5f, agent.areaMask))
        {
            return false;
        }

        // Only horizontal progress counts: the move must advance more than 0.1 m along the flat
        // away-from-source direction. A move of (0.05, 0, 3) against away (1, 0, 0) gives 0.05 and
        // is rejected as sideways. If the body stands on the source, away normalizes to zero and
        // every move is rejected.
        var away = body - source;
        away.y = 0.0f;
        var motion = destination.position - origin.position;
        motion.y = 0.0f;
        if (Vector3.Dot(motion, away.normalized) <= 0.1f)
        {
            return false;
        }

        var path = new NavMeshPath();
        // Partial or invalid paths are rejected, so an enemy is never sent toward a point it can
        // only reach part of the way.
        if (!NavMesh.CalculatePath(origin.position, destination.position, agent.areaMask, path) || path.status != NavMeshPathStatus.PathComplete)
        {
            return false;
        }

        target = destination.position;
        return true;
    }

    // Контроллер врага: пока идёт уход, его держат в Leave,
    // а когда уход закончен, переводят в Resume.
    private sealed class Controller
    {
        public MonoBehaviour Behaviour = null!;
        public FieldInfo State = null!;
        public MethodInfo Transition = null!;
        /// <summary>
        /// These hold boxed enum values of the State field's type, parsed in Awake. Each is passed
        /// as the single argument to Transition.
        /// </summary>
        public object Leave = null!;
        public object Resume = null!;
    }

    // Контроллеры задаём родом, а не именем: любой класс, несущий
    // поле состояния-перечисления и метод его смены — тот же самый случай.
    private readonly List<MonoBehaviour> _brains = [];
    /// <summary>
    /// This is the subset of _brains that also has a state field and an UpdateState method, so
    /// Drive and Finish can switch its state.
    /// </summary>
    private readonly List<Controller> _controllers = [];
    /// <summary>
    /// These maps are shared by all instances and read by the Harmony patches. Begin adds entries
    /// and Finish removes them, so an entry exists only while its retreat is active.
    /// </summary>
    private static readonly Dictionary<EnemyNavMeshAgent, JammerRetreat> AgentOwners = new();
    private static readonly Dictionary<MonoBehaviour, JammerRetreat> BrainOwners = new();

    private Enemy _enemy = null!;
    private EnemyNavMeshAgent _navigation = null!;
    private Vector3 _target;
    private Vector3 _lastPosition;
    /// <summary>
    /// This is the time after which LateUpdate gives up and calls Finish.
    /// </summary>
    private float _deadline;
    /// <summary>
    /// This is the next time Drive may push the controllers back into their leave state.
    /// </summary>
    private float _nextControl;
    private float _stuckTime;
    /// <summary>
    /// The agent's speed and acceleration from before the first Begin, which Finish restores.
    /// </summary>
    private float _speed;
    private float _acceleration;
    private bool _active;

    /// <summary>
    /// Collects every other MonoBehaviour on the enemy that counts as a navigation brain, by type
    /// or by shape.
    /// </summary>
    private void Awake()
    {
        _enemy = GetComponent<Enemy>();
        _navigation = _enemy.NavMeshAgent;
        foreach (var behaviour in GetComponents<MonoBehaviour>())
        {
            if (behaviour == null || behaviour == this)
            {
                continue;
            }

            var type = behaviour.GetType();
            // Known navigation types are silenced even when they have no switchable state.
            if (IsGenericNavigation(type))
            {
                _brains.Add(behaviour);
            }

            var state = StateField(type);
            if (state == null || !state.FieldType.IsEnum)
            {
                continue;
            }

            var transition = Transition(type, state.FieldType);
            if (transition == null)
            {
                continue;
            }

            // The leave state is the first name found among Leave, Roam, Investigate and Idle. The
            // resume state is Roam, else Idle, else the leave state. An enum with only Idle and
            // Investigate gets Leave = Investigate and Resume = Idle. An enum with none of these
            // names gets no controller and is not silenced.
            var leaveName = Enum.IsDefined(state.FieldType, "Leave") ? "Leave"
                : Enum.IsDefined(state.FieldType, "Roam") ? "Roam"
                : Enum.IsDefined(state.FieldType, "Investigate") ? "Investigate"
                : Enum.IsDefined(state.FieldType, "Idle") ? "Idle" : null;
            if (leaveName == null)
            {
                continue;
            }

            _controllers.Add(new Controller
            {
                Behaviour = behaviour,
                State = state,
                Transition = transition,
                Leave = Enum.Parse(state.FieldType, leaveName),
                Resume = Enum.Parse(state.FieldType,
                    Enum.IsDefined(state.FieldType, "Roam") ? "Roam"
                    : Enum.IsDefined(state.FieldType, "Idle") ? "Idle" : leaveName),
            });
            _brains.Add(behaviour);
        }
    }

    private void Begin(Vector3 target)
    {
        // The agent values are saved only on the first activation. A repeated pulse would
        // otherwise save the already raised speed as the value to restore.
        if (!_active)
        {
            _speed = _navigation.Agent.speed;
            _acceleration = _navigation.Agent.acceleration;
        }

        _target = target;
        _lastPosition = BodyPosition;
        _stuckTime = 0.0f;
        _nextControl = 0.0f;
        // The time limit is twice the travel time plus 3 s, clamped to 3–60 s, with speed floored
        // at 0.75. For 10 m at speed 2: 10 / 2 × 2 + 3 = 13 s. At speed 0.5: 10 / 0.75 × 2 + 3 ≈
        // 29.7 s.
        _deadline = Time.time + Mathf.Clamp(Vector3.Distance(_lastPosition, target) / Mathf.Max(0.75f, _speed) * 2.0f + 3.0f, 3.0f, 60.0f);
        _active = true;
        // Ownership is registered before Drive's SetDestination, so the destination patch already
        // sees this retreat.
        AgentOwners[_navigation] = this;
        foreach (var brain in _brains)
        {
            BrainOwners[brain] = this;
        }

        // The agent is warped onto the nearest navmesh point within 1.5 m, so it starts its path
        // from the mesh.
        if (NavMesh.SamplePosition(BodyPosition, out var origin, 1.5f, _navigation.Agent.areaMask))
        {
            _navigation.Agent.Warp(origin.position);
        }

        Plugin.Log.LogInfo($"Глушилка: {_enemy.name}, уход {BodyPosition} -> {_target}, контроллеров {_brains.Count}");
        Drive();
    }

    private void LateUpdate()
    {
        if (!_active)
        {
            return;
        }

        // Each of these ends the retreat at once, including the loss of host authority and the
        // deadline passing.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || _enemy.EnemyParent == null || !_enemy.EnemyParent.Spawned ||
            _enemy.CurrentState == EnemyState.Despawn || Dead || Time.time >= _deadline)
        {
            Finish();
            return;
        }

        // Пока враг оглушён, уход не ведётся.
        if (_enemy.IsStunned())
        {
            return;
        }

        // Пока игрок держит врага, уход тоже не ведётся.
        if (_enemy.HasRigidbody && _enemy.Rigidbody.physGrabObject.playerGrabbing.Count > 0)
        {
            return;
        }

        var offset = BodyPosition - _target;
        offset.y = 0.0f;
        // Arrival is judged horizontally within 0.35 m, so a height difference at the target
        // doesn't block it.
        if (offset.sqrMagnitude <= 0.35f * 0.35f)
        {
            Finish();
            return;
        }

        // The last position is updated only after a move of more than 0.05 m. A slow creep
        // therefore keeps adding to _stuckTime until its total drift passes that distance.
        var moved = Vector3.Distance(BodyPosition, _lastPosition);
        if (moved > 0.05f)
        {
            _lastPosition = BodyPosition;
            _stuckTime = 0.0f;
        }
        else
        {
            _stuckTime += Time.deltaTime;
        }

        if (_stuckTime > 3.0f)
        {
            Plugin.Log.LogWarning($"Глушилка: {_enemy.name} застрял при уходе к {_target}");
            Finish();
            return;
        }

        Drive();
    }

    /// <summary>
    /// Reasserts the retreat each frame: it suppresses chase and vision, pushes the controllers
    /// into their leave state, overrides the agent and steers the body.
    /// </summary>
    private void Drive()
    {
        if (_enemy.IsStunned())
        {
            return;
        }

        // The timers are renewed every frame with a 0.25 s floor, so chase and vision stay off for
        // as long as Drive keeps being called.
        _enemy.DisableChase(Mathf.Max(_enemy.DisableChaseTimer, 0.25f));
        if (_enemy.HasVision && _enemy.Vision != null)
        {
            _enemy.Vision.DisableVision(Mathf.Max(_enemy.Vision.DisableTimer, 0.25f));
        }

        // Раз в 0.15 с контроллеры возвращаются в Leave.
        if (Time.time >= _nextControl)
        {
            _nextControl = Time.time + 0.15f;
            // The loop runs backwards, so RemoveAt after a failure does not skip the next
            // controller.
            for (var index = _controllers.Count - 1; index >= 0; index--)
            {
                var controller = _controllers[index];
                if (controller.Behaviour == null)
                {
                    continue;
                }

                try
                {
                    var current = controller.State.GetValue(controller.Behaviour);
                    // The state is checked by name against Terminal. Controllers already in their
                    // leave state are not switched again.
                    if (Terminal(current.ToString()) || current.Equals(controller.Leave))
                    {
                        continue;
                    }

                    controller.Transition.Invoke(controller.Behaviour, [controller.Leave]);
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning("Глушилка: контроллер " + controller.Behaviour.GetType().Name + ": " + exception.Message);
                    // A controller whose reflection call throws is dropped from this component for
                    // good.
                    _controllers.RemoveAt(index);
                }
            }

            if (_enemy.CurrentState != EnemyState.LookUnder)
            {
                _enemy.CurrentState = EnemyState.Roaming;
            }
        }

        _navigation.Enable();
        var agent = _navigation.Agent;
        if (agent == null || !agent.enabled || !agent.isOnNavMesh)
        {
            return;
        }

        // Speed is at least 0.75, the agent default and the saved speed. Acceleration is at least
        // 4.
        _navigation.OverrideAgent(Mathf.Max(0.75f, _navigation.DefaultSpeed, _speed), Mathf.Max(4.0f, _navigation.DefaultAcceleration), 0.2f);
        _navigation.StopTimer = 0.0f;
        agent.isStopped = false;
        // The destination is re-issued only when there is no path or the destination has drifted
        // more than 0.1 m from the target. Re-issuing every frame would restart path calculation
        // each time.
        if (!agent.hasPath || (agent.destination - _target).sqrMagnitude > 0.01f)
        {
            _navigation.SetDestination(_target);
        }

        // When the agent doesn't move the transform itself, the transform is copied from the
        // agent's simulated position.
        if (!agent.updatePosition)
        {
            _enemy.transform.position = agent.nextPosition;
        }

        var direction = agent.steeringTarget - BodyPosition;
        direction.y = 0.0f;
        if (direction.sqrMagnitude > 0.01f)
        {
            // Turns the enemy horizontally toward the next path corner at up to 360° per second.
            _enemy.transform.rotation = Quaternion.RotateTowards(_enemy.transform.rotation, Quaternion.LookRotation(direction), 360.0f * Time.deltaTime);
        }

        // Тело врага следует за навигацией через Rigidbody; следование продлевается каждый кадр.
        if (_enemy.HasRigidbody && _enemy.Rigidbody != null)
        {
            var rb = _enemy.Rigidbody;
            rb.disableFollowPositionTimer = 0.0f;
            rb.disableFollowRotationTimer = 0.0f;
            rb.OverrideFollowPosition(0.2f, Mathf.Max(1.0f, rb.positionSpeedChase), -1.0f);
            rb.OverrideFollowRotation(0.2f, Mathf.Max(1.0f, rb.rotationSpeedChase));
        }
    }

    /// <summary>
    /// Ends the retreat. The _active guard makes repeat calls from LateUpdate, OnDisable and
    /// OnDestroy harmless.
    /// </summary>
    private void Finish()
    {
        if (!_active)
        {
            return;
        }

        _active = false;
        AgentOwners.Remove(_navigation);
        foreach (var brain in _brains)
        {
            BrainOwners.Remove(brain);
        }

        var agent = _navigation != null ? _navigation.Agent : null;
        if (agent != null && agent.enabled && agent.isOnNavMesh)
        {
            agent.ResetPath();
            // The speed and acceleration saved on the first Begin are given back to the agent.
            _navigation.UpdateAgent(_speed, _acceleration);
        }

        foreach (var controller in _controllers)
        {
            // Controllers are sent to their resume state only while the enemy is active, alive,
            // not stunned and not despawning.
            if (controller.Behaviour != null && _enemy != null && _enemy.isActiveAndEnabled && !Dead && !_enemy.IsStunned() && _enemy.CurrentState != EnemyState.Despawn)
            {
                controller.Transition.Invoke(controller.Behaviour, [controller.Resume]);
            }
        }
    }

    /// <summary>
    /// Both hooks clear the static maps, so a disabled or destroyed enemy leaves no owner entry
    /// behind.
    /// </summary>
    private void OnDisable() => Finish();
    private void OnDestroy() => Finish();

    private Vector3 BodyPosition => _enemy.HasRigidbody && _enemy.Rigidbody != null ? _enemy.Rigidbody.transform.position : _enemy.transform.position;
    private bool Dead => _enemy.HasHealth && _enemy.Health != null && (_enemy.Health.dead || _enemy.Health.healthCurrent <= 0);

    /// <summary>
    /// Two types are matched directly and two by name only.
    /// </summary>
    private static bool IsGenericNavigation(Type type) =>
        type == typeof(EnemyStateRoaming) || type == typeof(EnemyStateInvestigate) ||
        type.Name == "EnemyStateChase" || type.Name == "EnemyStateIdle";

    /// <summary>
    /// Used to choose the patch targets. It doesn't require a leave or resume name, so some patched
    /// types may get no controller in Awake.
    /// </summary>
    internal static bool IsNavigationBrain(Type type)
    {
        if (IsGenericNavigation(type))
        {
            return true;
        }

        var state = StateField(type);
        return state != null && state.FieldType.IsEnum && Transition(type, state.FieldType) != null;
    }

    // Состояние может жить в базовом классе контроллера, поэтому обходится вся цепочка наследования.
    private static FieldInfo? StateField(Type type)
    {
        // DeclaredOnly keeps each lookup to one level of the inheritance chain. The lowercase
        // field wins over the capitalized one.
        const BindingFlags Own = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (var current = type; current != null; current = current.BaseType)
        {
            var state = current.GetField("currentState", Own) ?? current.GetField("CurrentState", Own);
            if (state != null)
            {
                return state;
            }
        }

        return null;
    }

    // Приватный UpdateState типизированного состояния задеваем через Reflection.
    private static MethodInfo? Transition(Type type, Type state) => type.GetMethod(
        "UpdateState", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, [state], null);

    // Состояния, в которых контроллер не трогают.
    private static bool Terminal(string state) => state == "Spawn" || state == "Stun" || state == "Despawn" || state == "Dead";

    // Разрешает обычный тик контроллера, если его враг сейчас не уходит.
    internal static bool RunBrain(MonoBehaviour brain) =>
        !BrainOwners.TryGetValue(brain, out var owner) || owner == null || !owner._active ||
        !SemiFunc.IsMasterClientOrSingleplayer() || owner.Dead || owner._enemy.IsStunned() ||
        owner._enemy.CurrentState == EnemyState.Despawn || owner._enemy.CurrentState == EnemyState.Spawn;

    /// <summary>
    /// Overwrites the requested destination with the retreat target while an active, unstunned
    /// retreat owns this agent.
    /// </summary>
    internal static void Redirect(EnemyNavMeshAgent navigation, ref Vector3 target)
    {
        if (AgentOwners.TryGetValue(navigation, out var owner) && owner != null && owner._active && !owner._enemy.IsStunned())
        {
            target = owner._target;
        }
    }
}

[HarmonyPatch]
internal static class JammerOwnsNavigation
{
    /// <summary>
    /// Collects the Update, LateUpdate and FixedUpdate methods declared on every MonoBehaviour type
    /// that IsNavigationBrain accepts. The candidates come from the game assembly plus EnemyDealer.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        // Патчатся тики всех контроллеров навигации из сборки игры и Dealer.
        foreach (var type in typeof(Enemy).Assembly.GetTypes().Concat(new[] { typeof(BuckshotRoulette.Dealer.EnemyDealer) }))
        {
            if (!typeof(MonoBehaviour).IsAssignableFrom(type) || !JammerRetreat.IsNavigationBrain(type))
            {
                continue;
            }

            foreach (var name in new[] { "Update", "LateUpdate", "FixedUpdate" })
            {
                var method = type.GetMethod(name,
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
                // Methods without a body, such as abstract or extern ones, can't be patched and
                // are left out.
                if (method != null && method.GetMethodBody() != null)
                {
                    yield return method;
                }
            }
        }
    }

    /// <summary>
    /// When RunBrain returns false, Harmony skips the original tick for that frame.
    /// </summary>
    private static bool Prefix(MonoBehaviour __instance) => JammerRetreat.RunBrain(__instance);
}

// Пока враг уходит, любая новая цель SetDestination заменяется точкой ухода.
[HarmonyPatch(typeof(EnemyNavMeshAgent), nameof(EnemyNavMeshAgent.SetDestination))]
internal static class JammerDestinationPatch
{
    /// <summary>
    /// __0 is SetDestination's first argument, taken by reference so Redirect can replace it.
    /// </summary>
    private static void Prefix(EnemyNavMeshAgent __instance, ref Vector3 __0) => JammerRetreat.Redirect(__instance, ref __0);
}
