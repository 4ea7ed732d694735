/*
 * Runs a shared slow-motion effect: while any player is in the AdrenalineWindow, world time and
 * the fixed step are scaled by WorldScale, and those players, along with components attached to
 * them or to objects they hold, keep running at normal pace. The master client or single player
 * owns the window, starts it in TryActivate and broadcasts snapshots tagged with a per-level token
 * and a revision. Other clients ask for a snapshot with a nonce until a matching reply makes them
 * ready. Update advances per-component clocks, syncs the window, switches the world scale and
 * rescans rigidbodies and animators for compensation. Delta, ClockTime and Wait give callers
 * per-component time that respects the effect.
 */
using System;
using System.Collections.Generic;
using BuckshotRoulette.Core;
using BuckshotRoulette.Logic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;

namespace BuckshotRoulette.Items {
  [DefaultExecutionOrder(-32000)]
  internal sealed class AdrenalineTime : MonoBehaviourPunCallbacks {
    /// <summary>
    /// Value is the time handed out; Scaled and Real are the last sampled scaled and real times;
    /// Normal records whether the owner ran at normal pace during the interval since then.
    /// </summary>
    private sealed class Clock {
      public double Value;
      public double Scaled;
      public double Real;
      public bool Normal;
    }
    internal static AdrenalineTime Instance { get; private set; }
    internal static bool Active {
      get { return Instance != null && Instance._worldActive; }
    }
    /// <summary>
    /// Multiplier applied to animator speeds and compensated rigidbodies while the effect is on.
    /// </summary>
    internal static float Compensation {
      get { return Active ? 10f : 1f; }
    }
    /// <summary>
    /// Deadlines are compared against this, so in multiplayer every client measures expiry on
    /// Photon's shared server time.
    /// </summary>
    private static double Now {
      get { return SemiFunc.IsMultiplayer() ? PhotonNetwork.Time : Time.realtimeSinceStartupAsDouble; }
    }
    private static bool InLevel {
      get { return SemiFunc.RunIsLevel() && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated; }
    }
    private NetworkedEvent _snapshots;
    private NetworkedEvent _requests;
    private readonly AdrenalineWindow _window = new AdrenalineWindow();
    private readonly Dictionary<Component, Clock> _clocks = new Dictionary<Component, Clock>();
    private readonly Dictionary<Animator, float> _animatorSpeeds = new Dictionary<Animator, float>();
    private Animator[] _animators = Array.Empty<Animator>();
    private Rigidbody[] _bodies = Array.Empty<Rigidbody>();
    private LevelGenerator _level;
    private string _token;
    private bool _ready;
    private bool _worldActive;
    private int _revision;
    private int _nonce;
    private float _nextRequest;
    private float _nextScan;
    private float _baseScale;
    private float _baseFixed;
    private float _appliedScale;
    private float _appliedFixed;

    internal static void Create(GameObject host) {
      host.AddComponent<AdrenalineTime>();
      host.AddComponent<AdrenalinePhysicsStep>();
    }
    private void Awake() {
      Instance = this;
      _snapshots = new NetworkedEvent("BuckshotRoulette.Adrenaline.State", OnSnapshot);
      _requests = new NetworkedEvent("BuckshotRoulette.Adrenaline.Request", OnRequest);
    }
    /// <summary>
    /// Runs very early in the frame, so animator speeds raised in the previous LateUpdate are put
    /// back before other scripts read them, and clocks are advanced at the pace they had over the
    /// last interval.
    /// </summary>
    private void Update() {
      RestoreAnimations();
      foreach (KeyValuePair<Component, Clock> pair in _clocks)
        AdvanceClock(pair.Key, pair.Value);
      // Entering a new level or leaving one drops the whole effect, so no state carries over
      // between levels.
      if (_level != LevelGenerator.Instance || !InLevel) {
        ResetEffect();
        _level = LevelGenerator.Instance;
        if (!InLevel)
          return;
      }
      if (!_ready) {
        // The master or single player starts a session with a fresh token; a client instead asks
        // the master for the current snapshot, at most once per real second, until a targeted
        // reply arrives.
        if (SemiFunc.IsMasterClientOrSingleplayer()) {
          _token = Guid.NewGuid().ToString("N");
          _ready = true;
          Publish();
        } else if (Time.unscaledTime >= _nextRequest) {
          _nextRequest = Time.unscaledTime + 1f;
          // OnRequest rejects a nonce of 0 or less, so it is forced to at least 1.
          if (_nonce <= 0)
            _nonce = 1;
          _requests.RaiseEvent(_nonce, NetworkingEvents.RaiseAll, SendOptions.SendReliable);
        }
      }
      // Expire drops players whose deadline has passed; the master also drops players who are
      // dead, disabled or no longer found, and broadcasts only when something changed.
      bool changed = _window.Expire(Now);
      if (SemiFunc.IsMasterClientOrSingleplayer()) {
        foreach (int id in _window.Players) {
          PlayerAvatar avatar = ResolvePlayer(id);
          if (avatar == null || avatar.deadSet || avatar.isDisabled)
            changed |= _window.Remove(id);
        }
        if (changed)
          Publish();
      }
      ApplyWorld(_window.Count > 0);
      if (!_worldActive)
        return;
      // Scene objects are rescanned at most every 0.2 real seconds; TryActivate and accepted
      // snapshots set _nextScan to 0 to force an immediate scan.
      if (Time.unscaledTime >= _nextScan) {
        _nextScan = Time.unscaledTime + 0.2f;
        _bodies = FindObjectsByType<Rigidbody>(FindObjectsSortMode.None);
        _animators = FindObjectsByType<Animator>(FindObjectsSortMode.None);
      }
      // Touching each non-kinematic body brings it to the factor it should have now, including
      // bodies that have just become normal-time, such as objects a beneficiary has picked up.
      foreach (Rigidbody body in _bodies) {
        if (body != null && !body.isKinematic)
          AdrenalinePhysics.Factor(body);
      }
      PlayerAvatar player = PlayerAvatar.instance;
      // Only a local player who is in the window sees the remaining seconds, with one decimal,
      // through Texts.T with two language variants.
      if (player != null && Beneficiary(player)) {
        float remaining = (float)_window.Remaining(PlayerId(player), Now);
        SemiFunc.UIItemInfoText(null, Texts.T(string.Format("Адреналин · {0:F1} с", remaining), string.Format("Adrenaline · {0:F1}s", remaining)));
      }
    }
    /// <summary>
    /// Ordered very early, so damping scaled for the last simulation step is restored before other
    /// FixedUpdate scripts run.
    /// </summary>
    private void FixedUpdate() {
      AdrenalinePhysics.RestoreStepParameters();
    }
    /// <summary>
    /// Called from AdrenalinePhysicsStep.LateUpdate; the original speed is recorded so that
    /// RestoreAnimations can undo the multiplication in the next Update.
    /// </summary>
    internal void ApplyAnimations() {
      if (!_worldActive)
        return;
      foreach (Animator animator in _animators) {
        if (animator == null || !animator.isActiveAndEnabled || !NormalTime(animator))
          continue;
        float original = animator.speed;
        _animatorSpeeds[animator] = original;
        animator.speed = original * Compensation;
      }
    }
    /// <summary>
    /// A speed is put back only if it still equals the raised value, so speeds changed by other
    /// code in between are kept.
    /// </summary>
    private void RestoreAnimations() {
      foreach (KeyValuePair<Animator, float> pair in _animatorSpeeds) {
        if (pair.Key != null && Mathf.Approximately(pair.Key.speed, pair.Value * Compensation))
          pair.Key.speed = pair.Value;
      }
      _animatorSpeeds.Clear();
    }
    /// <summary>
    /// Only the master or single player can start the effect, only once a session exists in a
    /// level, and only for a living, enabled player; whether that player may start again is decided
    /// by AdrenalineWindow.TryStart.
    /// </summary>
    internal bool TryActivate(PlayerAvatar player) {
      if (!SemiFunc.IsMasterClientOrSingleplayer() || !_ready || !InLevel || player == null || player.deadSet || player.isDisabled)
        return false;
      if (!_window.TryStart(PlayerId(player), Now))
        return false;
      Publish();
      ApplyWorld(true);
      _nextScan = 0f;
      return true;
    }
    /// <summary>
    /// In single player every avatar maps to id 1, and ResolvePlayer maps any id back to the local
    /// avatar.
    /// </summary>
    private static int PlayerId(PlayerAvatar player) {
      return SemiFunc.IsMultiplayer() ? player.photonView.ViewID : 1;
    }
    private static PlayerAvatar ResolvePlayer(int id) {
      if (!SemiFunc.IsMultiplayer())
        return PlayerAvatar.instance;
      PhotonView view = PhotonView.Find(id);
      return view == null ? null : view.GetComponent<PlayerAvatar>();
    }
    private bool Beneficiary(PlayerAvatar player) {
      return player != null && _window.Contains(PlayerId(player), Now);
    }
    /// <summary>
    /// A component runs at normal pace only if it belongs to a player in the window. The routes are
    /// checked in order: that player's controller or grabber; any component whose type name starts
    /// with Camera, when the local player is in the window; a child of the avatar or of its tumble
    /// object; or part of a grabbed object held by a beneficiary. Everything else, and every
    /// component while the effect is off, gets world time.
    /// </summary>
    internal static bool NormalTime(Component component) {
      if (!Active || component == null)
        return false;
      PlayerController controller = component as PlayerController;
      if (controller != null)
        return Instance.Beneficiary(controller.playerAvatarScript);
      PhysGrabber grabber = component as PhysGrabber;
      if (grabber != null)
        return Instance.Beneficiary(grabber.playerAvatar);
      if (component.GetType().Name.StartsWith("Camera", StringComparison.Ordinal))
        return Instance.Beneficiary(PlayerAvatar.instance);
      PlayerAvatar avatar = component.GetComponentInParent<PlayerAvatar>();
      if (avatar != null && Instance.Beneficiary(avatar))
        return true;
      foreach (int id in Instance._window.PlayerIds) {
        PlayerAvatar player = ResolvePlayer(id);
        if (player != null && player.tumble != null && component.transform.IsChildOf(player.tumble.transform))
          return true;
      }
      PhysGrabObject grabbed = component.GetComponentInParent<PhysGrabObject>();
      if (grabbed == null)
        return false;
      foreach (PhysGrabber physGrabber in grabbed.playerGrabbing) {
        if (physGrabber != null && Instance.Beneficiary(physGrabber.playerAvatar))
          return true;
      }
      return false;
    }
    internal static bool NormalBody(Rigidbody body) {
      // The local player's rigidbody counts as normal whenever the local player is in the window,
      // even if NormalTime does not match it.
      return NormalTime(body) || PlayerController.instance != null && PlayerController.instance.rb == body && Instance.Beneficiary(PlayerAvatar.instance);
    }
    /// <summary>
    /// Clocks are advanced first so that time already passed is credited at the old pace before the
    /// scale changes.
    /// </summary>
    private void ApplyWorld(bool enabled) {
      if (enabled == _worldActive)
        return;
      foreach (KeyValuePair<Component, Clock> pair in _clocks)
        AdvanceClock(pair.Key, pair.Value);
      RestoreAnimations();
      if (enabled) {
        // Scaling timeScale and fixedDeltaTime by the same amount keeps the number of physics
        // steps per real second unchanged, while each step covers less game time.
        _baseScale = Time.timeScale;
        _baseFixed = Time.fixedDeltaTime;
        _appliedScale = _baseScale * AdrenalineWindow.WorldScale;
        _appliedFixed = _baseFixed * AdrenalineWindow.WorldScale;
        Time.timeScale = _appliedScale;
        Time.fixedDeltaTime = _appliedFixed;
        _worldActive = true;
      } else {
        // Bodies go back to factor 1 first; timeScale and fixedDeltaTime are then restored only if
        // they still hold the values set here, so changes other code made during the effect stay.
        AdrenalinePhysics.RestoreAll();
        if (Mathf.Approximately(Time.timeScale, _appliedScale))
          Time.timeScale = _baseScale;
        if (Mathf.Approximately(Time.fixedDeltaTime, _appliedFixed))
          Time.fixedDeltaTime = _baseFixed;
        _worldActive = false;
      }
      // Normal flags depend on Active, so they are recomputed after the switch for the next
      // interval.
      foreach (KeyValuePair<Component, Clock> pair in _clocks)
        pair.Value.Normal = NormalTime(pair.Key);
    }
    private void ResetEffect() {
      ApplyWorld(false);
      _window.Clear();
      _ready = false;
      _token = null;
      _revision = 0;
      _nextRequest = 0f;
      // Bumping the nonce makes replies to requests sent before the reset fail the nonce check in
      // OnSnapshot; at int.MaxValue it wraps to 1 instead of overflowing.
      _nonce = _nonce == int.MaxValue ? 1 : _nonce + 1;
      _bodies = Array.Empty<Rigidbody>();
      _animators = Array.Empty<Animator>();
      // Clocks of destroyed components are dropped; the keys are copied to an array first because
      // the dictionary cannot change during enumeration.
      foreach (Component owner in System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(_clocks.Keys, owner => owner == null)))
        _clocks.Remove(owner);
    }
    /// <summary>
    /// Target 0 is a broadcast and bumps the revision; a nonzero target answers one client's
    /// request with the current revision and echoes its nonce. The payload order is token,
    /// revision, player ids, deadlines, target, nonce, which is what OnSnapshot checks.
    /// </summary>
    private void Publish(int target = 0, int nonce = 0) {
      if (!SemiFunc.IsMultiplayer())
        return;
      if (target == 0)
        _revision++;
      _snapshots.RaiseEvent(new object[] { _token, _revision, _window.Players, _window.Deadlines, target, nonce }, NetworkingEvents.RaiseAll, SendOptions.SendReliable);
    }
    private void OnRequest(EventData data) {
      // Answers only while this client owns a session, and only for a positive int nonce from a
      // player still in the room.
      if (!SemiFunc.IsMasterClientOrSingleplayer() || !_ready || !InLevel || !(data.CustomData is int) || (int)data.CustomData <= 0 || !PhotonNetwork.CurrentRoom.Players.ContainsKey(data.Sender))
        return;
      Publish(data.Sender, (int)data.CustomData);
    }
    private void OnSnapshot(EventData data) {
      // Snapshots are taken only by non-master clients, only from the current master and only for
      // the level this client tracks.
      if (!InLevel || _level != LevelGenerator.Instance || SemiFunc.IsMasterClientOrSingleplayer() || PhotonNetwork.MasterClient == null || data.Sender != PhotonNetwork.MasterClient.ActorNumber)
        return;
      object[] content = data.CustomData as object[];
      if (content == null || content.Length != 6 || !(content[0] is string) || string.IsNullOrEmpty((string)content[0]) || !(content[1] is int) || !(content[2] is int[]) || !(content[3] is double[]) || !(content[4] is int) || !(content[5] is int))
        return;
      int target = (int)content[4];
      // A targeted reply must be addressed to this client and carry its current nonce.
      if (target != 0 && (target != PhotonNetwork.LocalPlayer.ActorNumber || (int)content[5] != _nonce))
        return;
      // Before a session is joined, broadcasts are ignored and only a targeted reply can set the
      // token; after that, snapshots with another token or an older revision are dropped.
      if (!_ready && target == 0)
        return;
      if (_ready && ((string)content[0] != _token || (int)content[1] < _revision))
        return;
      // If AdrenalineWindow rejects the lists, nothing else changes.
      if (!_window.Apply((int[])content[2], (double[])content[3], Now))
        return;
      _token = (string)content[0];
      _revision = (int)content[1];
      _ready = true;
      _nextScan = 0f;
      ApplyWorld(_window.Count > 0);
    }
    /// <summary>
    /// A client that becomes master re-publishes its window under its current token; the others
    /// drop readiness and request a fresh snapshot with a new nonce, so a reply to an older request
    /// is not taken.
    /// </summary>
    public override void OnMasterClientSwitched(Player newMasterClient) {
      if (!_ready || !InLevel)
        return;
      if (newMasterClient.IsLocal) {
        _window.Expire(Now);
        Publish();
      } else {
        _ready = false;
        _nextRequest = 0f;
        _nonce = _nonce == int.MaxValue ? 1 : _nonce + 1;
      }
    }
    public override void OnLeftRoom() { ResetEffect(); }
    public override void OnDisable() {
      ResetEffect();
      base.OnDisable();
    }
    private static void AdvanceClock(Component owner, Clock clock) {
      double scaled = Time.timeAsDouble;
      double real = Time.realtimeSinceStartupAsDouble;
      // A normal owner gains real elapsed time at the pre-effect scale: 0.5 real seconds at base
      // scale 1 adds 0.5. Any other owner gains however far Time.timeAsDouble advanced. Normal is
      // then refreshed for the next interval.
      clock.Value += clock.Normal ? (real - clock.Real) * Instance._baseScale : scaled - clock.Scaled;
      clock.Scaled = scaled;
      clock.Real = real;
      clock.Normal = NormalTime(owner);
    }
    /// <summary>
    /// Normal owners get real frame time at the pace set before the effect; others get the slowed
    /// Time.deltaTime.
    /// </summary>
    internal static float Delta(Component owner) {
      if (!NormalTime(owner))
        return Time.deltaTime;
      return Time.unscaledDeltaTime * Instance._baseScale;
    }
    /// <summary>
    /// Normal owners get the smoothed delta multiplied by Compensation.
    /// </summary>
    internal static float SmoothDelta(Component owner) {
      if (!NormalTime(owner))
        return Time.smoothDeltaTime;
      return Time.smoothDeltaTime * Compensation;
    }
    /// <summary>
    /// Normal owners get the unscaled fixed step at the pre-effect scale; others get
    /// Time.fixedDeltaTime, which is reduced while the effect is on.
    /// </summary>
    internal static float FixedDelta(Component owner) {
      if (!NormalTime(owner))
        return Time.fixedDeltaTime;
      return Time.fixedUnscaledDeltaTime * Instance._baseScale;
    }
    /// <summary>
    /// With no instance or owner this falls back to plain game time. Otherwise a clock is created
    /// on an owner's first request, starting at the current game time, and it drifts from game time
    /// only while the owner runs at normal pace.
    /// </summary>
    internal static double ClockTime(Component owner) {
      if (Instance == null || owner == null)
        return Time.timeAsDouble;
      Clock clock;
      if (!Instance._clocks.TryGetValue(owner, out clock)) {
        clock = new Clock { Value = Time.timeAsDouble, Scaled = Time.timeAsDouble, Real = Time.realtimeSinceStartupAsDouble, Normal = NormalTime(owner) };
        Instance._clocks[owner] = clock;
      }
      AdvanceClock(owner, clock);
      return clock.Value;
    }
    internal static float ClockFloat(Component owner) {
      return (float)ClockTime(owner);
    }
    /// <summary>
    /// Coroutine wait measured in the owner's own time, through Delta.
    /// </summary>
    internal static CustomYieldInstruction Wait(float seconds, Component owner) {
      return new LocalWait(seconds, owner);
    }
    private sealed class LocalWait : CustomYieldInstruction {
      private float _remaining;
      private readonly Component _owner;
      internal LocalWait(float seconds, Component owner) {
        _remaining = seconds;
        _owner = owner;
      }
      /// <summary>
      /// Unity polls this once per frame while a coroutine waits, so each poll subtracts one
      /// frame's Delta; a duration of zero or less ends at the first poll.
      /// </summary>
      public override bool keepWaiting {
        get {
          _remaining -= Delta(_owner);
          return _remaining > 0f;
        }
      }
    }
  }
}
