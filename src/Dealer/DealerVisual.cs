using System.Collections.Generic;
using UnityEngine;
using BuckshotRoulette.Core;
using static BuckshotRoulette.Core.ModelLoader;

namespace BuckshotRoulette.Dealer;

/// <summary>
/// Визуальная модель дилера, собранная из частей: голова, голова выстрела, руки с дробовиком,
/// ладони для лица и аура.
///
/// Ведёт себя: парит, наклоняется вслед за движением; в злом режиме целит стволом в точку,
/// при выстреле ствол подбрасывается и ходит помпа; при оглушении дробовик падает на пол,
/// а дилер закрывает лицо руками.
/// </summary>
internal sealed class DealerVisual : MonoBehaviour
{
    private const float HoverHeight   = 0.05f;   // амплитуда парения, м
    private const float HoverSpeed    = 1.7f;    // скорость парения
    private const float ArmsHoverLag  = 0.6f;    // доля фазы, на которую arms отстают от head
    private const float RecoilDegrees = 16f;     // подброс ствола на выстреле, °
    private const float LoweredPitch  = 22f;     // ствол опущен вниз, °

    // Прицеливание: руки со стволом поворачиваются к цели в пределах углов.
    private const float AimYawLimit   = 35f;     // °, ±
    private const float AimPitchLimit = 45f;     // °, ±
    private const float PoseSpeed     = 3f;      // скорость перехода к позе прицела, 1/с

    // Анимация выстрела: лицо, помпа и пружина отдачи.
    private const float ShootFaceSeconds = 0.8f;  // сколько дилер показывает лицо выстрела
    private const float PumpDelay        = 0.35f; // после подброса ствола — помпа...
    private const float PumpDuration     = 0.45f; // ...и её ход туда-обратно
    private const float PumpStroke       = 0.12f; // ход помпы, м

    // Оглушение: дробовик падает на пол, дилер закрывает лицо руками;
    // после оглушения руки и дробовик возвращаются на место.
    private const float Gravity           = 9.81f;  // м/с²
    private const float GunHalfThickness  = 0.045f; // полувысота дробовика над полом, м
    private const float HandsToFaceDelay  = 0.15f;  // начало движения рук к лицу, с
    private const float HandsToFaceTime   = 0.55f;  // длительность движения рук, с
    private const float HandsArc          = 0.12f;  // подъём руки по дуге, м
    private const float FlinchDegrees     = 18f;    // кивок головы при оглушении, °
    private const float RecoverTime       = 0.6f;   // длительность возврата после оглушения, с
    private const float AuraBackDelay     = 0.25f;  // через сколько после начала возврата аура снова видна, с
    private enum Phase { Normal, Stunned, Recovering }

    public Transform Head;
    public Transform HeadShoot;        // голова, показываемая при выстреле
    private Vector3 _headPivot;
    public Transform Arms;
    public Transform Gun;              // дробовик
    public Transform Forend;           // цевьё
    public Transform HandRear;         // задняя рука — на рукояти
    public Transform HandFront;        // передняя рука — на цевье
    // Ладони, закрывающие лицо при оглушении
    public Transform CoverLeft;        // hand_cover_l
    public Transform CoverRight;       // hand_cover_r
    public Transform Muzzle;           // дуло
    private Vector3 _armsRest;
    private Vector3 _gunRestPos;
    private Quaternion _gunRestRot;
    private Vector3 _forendRest;
    private Vector3 _handRearRestPos;
    private Quaternion _handRearRestRot;
    private Vector3 _handFrontRestPos;
    private Quaternion _handFrontRestRot;

    public DealerAura Aura;

    public bool Angry { get; private set; }

    /// <summary>Точка, куда целит ствол (мировые координаты); null — ствол не трогаем.</summary>
    private Vector3? _aimPoint;

    private Vector3 _lastPosition;
    private float _speed;
    private float _recoil;
    private float _pose;          // 0 — ствол внизу, 1 — целит
    /// <summary>
    /// Starts equal to PumpDuration so the forend stays idle until the first Recoil.
    /// </summary>
    private float _pumpTime = PumpDuration;
    private float _shootFace;
    private float _logTimer;

    // Оглушение и его отмена
    private Phase _phase;
    private float _phaseTime;
    private float _floorY;
    private Vector3 _gunVelocity, _gunSpin;
    private bool _gunBounced, _gunResting;
    private Vector3 _gunFromPos;
    private Quaternion _gunFromRot;
    private Vector3 _rearFromPos, _frontFromPos;
    private Quaternion _rearFromRot, _frontFromRot;
    private bool _handsOnFace;
    private bool _resetPending;

    /// <summary>Собирает визуальную модель дилера из частей модели.</summary>
    public static DealerVisual Create(Transform parent, MultiPartModel model)
    {
        GameObject root = new GameObject("Dealer Visual");
        // Inactive while it is built, so Awake runs only once the parts below are assigned.
        root.SetActive(false);
        root.transform.SetParent(parent, false);
        DealerVisual visual = root.AddComponent<DealerVisual>();

        Dictionary<string, Transform> parts = new Dictionary<string, Transform>();
        foreach (Part part in model.Parts)
        {
            GameObject go = new GameObject(part.Name);
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = part.Pivot;
            go.AddComponent<MeshFilter>().sharedMesh = part.Model.Mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = part.Model.Materials;
            parts[part.Name] = go.transform;
        }

        visual.Head = parts["head"];
        visual.HeadShoot = parts["head_shoot"];
        visual.HeadShoot.gameObject.SetActive(false);
        visual.CoverLeft = parts["hand_cover_l"];
        visual.CoverRight = parts["hand_cover_r"];
        // The world pose is kept, so the covers stay where they were modeled but follow the head's
        // hover and nod.
        visual.CoverLeft.SetParent(visual.Head, true);
        visual.CoverRight.SetParent(visual.Head, true);
        visual.CoverLeft.gameObject.SetActive(false);
        visual.CoverRight.gameObject.SetActive(false);

        // Руки — отдельный пивот в точке маркера arms
        visual.Arms = new GameObject("Arms").transform;
        visual.Arms.SetParent(root.transform, false);
        // Arms rotates about this marker, so aim, sway and recoil swing the gun around it.
        visual.Arms.localPosition = model.Markers["arms"];
        // Дробовик — на руках, цевьё — на дробовике, передняя рука — на цевье
        visual.Gun = parts["gun"];
        visual.Gun.SetParent(visual.Arms, true);
        visual.Forend = parts["forend"];
        visual.Forend.SetParent(visual.Gun, true);
        visual.HandFront = parts["hand_front"];
        visual.HandFront.SetParent(visual.Forend, true);
        visual.HandRear = parts["hand_rear"];
        visual.HandRear.SetParent(visual.Arms, true); // рукоять
        visual.Muzzle = new GameObject("Muzzle").transform;
        visual.Muzzle.SetParent(root.transform, false);
        visual.Muzzle.localPosition = model.Markers["muzzle"];
        // The muzzle is placed in root space at its marker, then attached to the gun, so it
        // follows aim, recoil and the fall.
        visual.Muzzle.SetParent(visual.Gun, true);

        // Аура — между головой и руками, чуть впереди
        Vector3 center = (model.Markers["head"] + model.Markers["arms"]) * 0.5f
            + new Vector3(0f, 0f, -0.15f);
        visual.Aura = DealerAura.Create(root.transform, center);

        root.SetActive(true);
        return visual;
    }

    private void Awake()
    {
        _headPivot = Head.localPosition;
        _armsRest = Arms.localPosition;
        _gunRestPos = Gun.localPosition;
        _gunRestRot = Gun.localRotation;
        _forendRest = Forend.localPosition;
        _handRearRestPos = HandRear.localPosition;
        _handRearRestRot = HandRear.localRotation;
        _handFrontRestPos = HandFront.localPosition;
        _handFrontRestRot = HandFront.localRotation;
    }

    /// <summary>Злой режим: дилер поднимает ствол и целится.</summary>
    public void SetAngry(bool angry) => Angry = angry;

    /// <summary>Куда целить ствол (null — не целить).</summary>
    public void SetAimTarget(Vector3? point) => _aimPoint = point;

    /// <summary>Вызывается при выстреле — ствол подбрасывается, затем ходит помпа.</summary>
    public void Recoil()
    {
        // Shots during the stun or the recovery show no kick, face or pump.
        if (_phase != Phase.Normal) return; // при оглушении отдачи нет
        _recoil = RecoilDegrees;
        _shootFace = ShootFaceSeconds;
        // A negative start makes the pump wait out the barrel kick. It waits 0.35 s, then strokes
        // for 0.45 s, so it ends 0.8 s after the shot, the same moment the firing face ends.
        _pumpTime = -PumpDelay; // помпа запускается после подброса
    }

    /// <summary>true — дробовик падает, дилер закрывает лицо руками;
    /// false — руки убираются с лица, дробовик возвращается в руки.</summary>
    public void SetStunned(bool stunned)
    {
        // Repeated calls with the same value do nothing. A stun during recovery restarts the stun
        // from the current hand and gun poses.
        if (stunned && _phase != Phase.Stunned) BeginStun();
        else if (!stunned && _phase == Phase.Stunned) BeginRecover();
    }

    private void OnEnable()
    {
        // The last position is reset so that movement while disabled does not count as speed on
        // the first frame.
        _lastPosition = transform.position;
        _speed = 0f;
    }

    private void OnDisable()
    {
        // Отключён не в обычной позе — сброс выполнится, когда дилер включится снова;
        // упавший дробовик пока прячем
        if (_phase == Phase.Normal) return;
        _resetPending = true;
        // A dropped gun has no parent, so disabling the dealer does not hide it. It is reactivated
        // before the reset in Update.
        if (Gun.parent == null) Gun.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        // Упавший дробовик отсоединён от дилера — уничтожаем его отдельно
        if (Gun != null && Gun.parent == null) Destroy(Gun.gameObject);
    }

    private void Update()
    {
        // The pending reset runs before animating, so the first frame after re-enabling is already
        // in the normal pose.
        if (_resetPending)
        {
            _resetPending = false;
            Gun.gameObject.SetActive(true);
            FinishRecover();
        }

        // When the game is paused, Time.deltaTime is 0. The floor keeps the speed division and the
        // rates below finite.
        float dt = Mathf.Max(Time.deltaTime, 0.0001f);

        // Скорость — по горизонтали
        Vector3 delta = transform.position - _lastPosition;
        delta.y = 0f;
        _lastPosition = transform.position;
        // The cap of 9 m/s keeps a sudden jump in position from spiking the lean. Lean saturates
        // at 2.5 m/s; for example, 1.25 m/s gives lean 0.5, a 2° head tilt.
        _speed = Mathf.Lerp(_speed, Mathf.Min(delta.magnitude / dt, 9f), 10f * dt);
        float lean = Mathf.Clamp01(_speed / 2.5f);

        _recoil = Mathf.Lerp(_recoil, 0f, 9f * dt);
        // The barrel rises only in the normal phase. At 3/s a full lower-to-aim change takes about
        // 0.33 s.
        _pose = Mathf.MoveTowards(_pose, (Angry && _phase == Phase.Normal) ? 1f : 0f, PoseSpeed * dt);
        _shootFace -= dt;

        // Анимация: парение и покачивание. Голову и руки ведёт один счётчик.
        float t = Time.time * HoverSpeed;
        _phaseTime += dt;
        // The flinch is a half sine over 0.4 s. It peaks at 18° after 0.2 s and returns to 0 while
        // the stun continues.
        float flinch = _phase == Phase.Stunned
            ? Mathf.Sin(Mathf.Clamp01(_phaseTime / 0.4f) * Mathf.PI) * FlinchDegrees
            : 0f;
        // Hover and sway are off while stunned. During recovery they fade back in over RecoverTime
        // instead of snapping on.
        float bodyWeight = _phase == Phase.Normal
            ? 1f
            : _phase == Phase.Recovering ? Mathf.Clamp01(_phaseTime / RecoverTime) : 0f;
        Head.localPosition = _headPivot + new Vector3(
            0f, Mathf.Sin(t) * HoverHeight * bodyWeight, 0f);
        Head.localRotation = Quaternion.Euler(
            4f * lean * bodyWeight - flinch, Mathf.Sin(t * 0.5f) * 1.5f * bodyWeight, Mathf.Sin(t * 0.7f) * 1f * bodyWeight);

        bool faceShown = _shootFace > 0f && _phase == Phase.Normal;
        Head.gameObject.SetActive(!faceShown);
        HeadShoot.gameObject.SetActive(faceShown);
        // The firing head copies the live head pose, so swapping between them shows no jump.
        HeadShoot.localPosition = Head.localPosition;
        HeadShoot.localRotation = Head.localRotation;

        Arms.localPosition = _armsRest + new Vector3(0f, Mathf.Sin(t - ArmsHoverLag) * HoverHeight, 0f);
        Quaternion lowered = Quaternion.Euler(LoweredPitch + Mathf.Sin(t * 1.3f) * 1.5f,
                                              Mathf.Sin(t * 0.6f) * 2f,
                                              Mathf.Sin(t * 0.9f) * 1.5f);
        Arms.localRotation = Quaternion.Slerp(lowered, AimRotation(), _pose)
            * Quaternion.Euler(-_recoil, 0f, 0f);

        // Помпа: цевьё после задержки уходит назад и возвращается
        if (_pumpTime < PumpDuration)
        {
            _pumpTime += dt;
            float pumpT = Mathf.Clamp01(_pumpTime / PumpDuration);
            // The stroke is zero while the timer is still negative. A half sine over 0..π pushes
            // the forend back to 0.12 m at mid-stroke and ends it exactly at rest.
            float stroke = _pumpTime > 0f ? Mathf.Sin(pumpT * Mathf.PI) * PumpStroke : 0f;
            Forend.localPosition = _forendRest + Vector3.back * stroke;
        }

        if (_phase == Phase.Stunned) AnimateStun(dt);
        else if (_phase == Phase.Recovering) AnimateRecover();

        if (Settings.DiagnosticsEnabled.Value) DebugLog(dt);
    }

    /// <summary>Поворот рук к точке прицела в пределах углов по рысканию и тангажу.</summary>
    private Quaternion AimRotation()
    {
        if (_aimPoint == null) return Quaternion.identity;
        // The direction is taken in the dealer's local space, so the limits apply relative to the
        // body. A target closer than 0.1 m is ignored because its angles would flip unpredictably.
        Vector3 dir = transform.InverseTransformDirection(_aimPoint.Value - Arms.position);
        if (dir.sqrMagnitude < 0.01f) return Quaternion.identity;

        float yaw = Mathf.Clamp(Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg, -AimYawLimit, AimYawLimit);
        // The sign is negated because a positive Euler x tilts the nose down. For example, a
        // target 1 m up and 1 m ahead gives -45°, right at the limit.
        float pitch = Mathf.Clamp(-Mathf.Atan2(dir.y, new Vector2(dir.x, dir.z).magnitude) * Mathf.Rad2Deg,
                                  -AimPitchLimit, AimPitchLimit);
        return Quaternion.Euler(pitch, yaw, 0f);
    }

    /// <summary>Дилера оглушили. Дробовик падает на пол со вращением;
    /// дилер закрывает лицо руками.</summary>
    private void BeginStun()
    {
        _phase = Phase.Stunned;
        _phaseTime = 0f;
        _pumpTime = PumpDuration;
        Forend.localPosition = _forendRest; // помпу возвращаем на место
        Aura.SetVisible(false);

        // The floor is the dealer's height at the moment of the stun; the gun comes to rest at
        // this height plus GunHalfThickness.
        _floorY = transform.position.y;
        Gun.SetParent(null, true);
        Vector3 horizontal = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
        // The gun is tossed forward at 0.4–0.9 m/s and upward at 0.6 m/s, with up to 0.25 m/s of
        // random jitter.
        _gunVelocity = horizontal * Random.Range(0.4f, 0.9f) + Random.insideUnitSphere * 0.25f + Vector3.up * 0.6f;
        _gunSpin = Random.onUnitSphere * Random.Range(180f, 320f);
        _gunBounced = false;
        _gunResting = false;

        // Руки отвязываются от дробовика и двигаются к лицу в координатах дилера
        HandRear.SetParent(transform, true);
        HandFront.SetParent(transform, true);
        _rearFromPos = HandRear.localPosition;
        _rearFromRot = HandRear.localRotation;
        _frontFromPos = HandFront.localPosition;
        _frontFromRot = HandFront.localRotation;
        _handsOnFace = false;
    }

    private void AnimateStun(float dt)
    {
        DropGun(dt);
        if (_handsOnFace) return;

        // The hands start 0.15 s into the stun and reach the face at 0.7 s, with smoothstep
        // easing.
        float u = Mathf.Clamp01((_phaseTime - HandsToFaceDelay) / HandsToFaceTime);
        float s = u * u * (3f - 2f * u);
        // The arc peaks at 0.12 m up and 0.06 m forward halfway, then vanishes on arrival.
        float arc = Mathf.Sin(s * Mathf.PI) * HandsArc;
        // The rear hand goes to the right cover and the front hand to the left.
        MoveHand(HandRear, _rearFromPos, _rearFromRot, CoverRight, s, arc);
        MoveHand(HandFront, _frontFromPos, _frontFromRot, CoverLeft, s, arc);
        if (u < 1f) return;

        // Руки на лице — заменяем их ладонями на голове
        _handsOnFace = true;
        // From here on the covers follow the head by parenting, with no per-frame work.
        HandRear.gameObject.SetActive(false);
        HandFront.gameObject.SetActive(false);
        CoverLeft.gameObject.SetActive(true);
        CoverRight.gameObject.SetActive(true);
    }

    private void MoveHand(Transform hand, Vector3 fromPos, Quaternion fromRot, Transform cover,
                          float s, float arc)
    {
        // The target is re-read every frame because the covers ride on the nodding head.
        hand.localPosition = Vector3.Lerp(fromPos,
                                          transform.InverseTransformPoint(cover.position), s)
            + new Vector3(0f, arc, arc * 0.5f);
        hand.localRotation = Quaternion.Slerp(fromRot,
            Quaternion.Inverse(transform.rotation) * cover.rotation, s);
    }

    /// <summary>Падение дробовика: гравитация и вращение, один отскок от пола,
    /// затем дробовик ложится вдоль пола.</summary>
    private void DropGun(float dt)
    {
        if (_gunResting) return;

        _gunVelocity += Vector3.down * Gravity * dt;
        Gun.position += _gunVelocity * dt;
        Gun.rotation = Quaternion.Euler(_gunSpin * dt) * Gun.rotation;

        if (Gun.position.y > _floorY + GunHalfThickness) return;
        Gun.position = new Vector3(Gun.position.x, _floorY + GunHalfThickness, Gun.position.z);

        // Only one bounce, and only on impact faster than 1 m/s. For example, landing at -2 m/s
        // rebounds at 0.6 m/s with half the horizontal speed and 40% of the spin. The next contact
        // settles the gun.
        if (!_gunBounced && _gunVelocity.y < -1f)
        {
            _gunBounced = true;
            _gunVelocity = new Vector3(_gunVelocity.x * 0.5f, -_gunVelocity.y * 0.3f, _gunVelocity.z * 0.5f);
            _gunSpin *= 0.4f;
            return;
        }

        // Ложится на бок вдоль пола по горизонтальной составляющей своего направления
        Vector3 along = Vector3.ProjectOnPlane(Gun.forward, Vector3.up);
        // A gun pointing straight up or down has no horizontal direction, so the dealer's forward
        // is used instead.
        if (along.sqrMagnitude < 0.0001f) along = transform.forward;
        // The 90° roll lays the gun on its side along the floor.
        Gun.rotation = Quaternion.LookRotation(along.normalized, Vector3.up)
            * Quaternion.Euler(0f, 0f, 90f);
        _gunResting = true;
    }

    /// <summary>Оглушение снято — руки уходят с лица, дробовик возвращается в руки.</summary>
    private void BeginRecover()
    {
        _phase = Phase.Recovering;
        _phaseTime = 0f;

        // Руки стартуют с места ладоней на лице, если успели до него дойти
        if (_handsOnFace)
        {
            // Hands that reached the face start from the covers' world pose. Otherwise they start
            // from wherever the move stopped.
            HandRear.position = CoverRight.position;
            HandRear.rotation = CoverRight.rotation;
            HandFront.position = CoverLeft.position;
            HandFront.rotation = CoverLeft.rotation;
        }
        CoverLeft.gameObject.SetActive(false);
        CoverRight.gameObject.SetActive(false);
        HandRear.gameObject.SetActive(true);
        HandFront.gameObject.SetActive(true);
        _rearFromPos = HandRear.localPosition;
        _rearFromRot = HandRear.localRotation;
        _frontFromPos = HandFront.localPosition;
        _frontFromRot = HandFront.localRotation;
        _handsOnFace = false;

        // The world pose is kept, so the gun starts from the floor in Arms space. It then arcs up
        // to 0.2 m at mid-recovery.
        Gun.SetParent(Arms, true);
        _gunFromPos = Gun.localPosition;
        _gunFromRot = Gun.localRotation;
    }

    private void AnimateRecover()
    {
        float u = Mathf.Clamp01(_phaseTime / RecoverTime);
        float s = u * u * (3f - 2f * u);

        // Дробовик по дуге возвращается в прежнюю позу
        float arc = Mathf.Sin(s * Mathf.PI);
        Gun.localPosition = Vector3.Lerp(_gunFromPos, _gunRestPos, s) + Vector3.up * arc * 0.2f;
        Gun.localRotation = Quaternion.Slerp(_gunFromRot, _gunRestRot, s);

        // Руки — к своим местам на рукояти и цевье
        Vector3 rearRest = transform.InverseTransformPoint(Arms.TransformPoint(_handRearRestPos));
        Quaternion rearRestRot = Quaternion.Inverse(transform.rotation) * Arms.rotation * _handRearRestRot;
        Vector3 frontRest = transform.InverseTransformPoint(Forend.TransformPoint(_handFrontRestPos));
        Quaternion frontRestRot = Quaternion.Inverse(transform.rotation) * Forend.rotation * _handFrontRestRot;
        HandRear.localPosition = Vector3.Lerp(_rearFromPos, rearRest, s);
        HandRear.localRotation = Quaternion.Slerp(_rearFromRot, rearRestRot, s);
        HandFront.localPosition = Vector3.Lerp(_frontFromPos, frontRest, s);
        HandFront.localRotation = Quaternion.Slerp(_frontFromRot, frontRestRot, s);

        // The aura returns 0.25 s into the 0.6 s recovery.
        if (_phaseTime >= AuraBackDelay) Aura.SetVisible(true);
        if (u >= 1f)
        {
            FinishRecover();
        }
    }

    /// <summary>Возвращает дробовик, руки, ладони и ауру в обычную позу.</summary>
    private void FinishRecover()
    {
        // Rest values are assigned exactly so no interpolation error remains. This also serves the
        // reset after re-enabling from any phase.
        Gun.SetParent(Arms, false);
        Gun.localPosition = _gunRestPos;
        Gun.localRotation = _gunRestRot;
        Forend.localPosition = _forendRest;
        HandRear.SetParent(Arms, false);
        HandRear.localPosition = _handRearRestPos;
        HandRear.localRotation = _handRearRestRot;
        HandFront.SetParent(Forend, false);
        HandFront.localPosition = _handFrontRestPos;
        HandFront.localRotation = _handFrontRestRot;
        HandRear.gameObject.SetActive(true);
        HandFront.gameObject.SetActive(true);
        CoverLeft.gameObject.SetActive(false);
        CoverRight.gameObject.SetActive(false);
        Aura.SetVisible(true);
        _handsOnFace = false;
        _phase = Phase.Normal;
    }

    private void DebugLog(float dt)
    {
        _logTimer += dt;
        // Logs at most once every 3 s.
        if (_logTimer < 3f) return;
        _logTimer = 0f;
        string gun = _phase == Phase.Normal
            ? "в руках"
            : $"над полом {Gun.position.y - _floorY:F2} м, {Vector3.Distance(Gun.position, transform.position):F1} м от дилера";
        Plugin.Log.LogInfo($"DealerVisual: скорость={_speed:F2} м/с, ствол={(_pose > 0.5f ? "поднят" : "опущен")}, фаза={_phase}, " +
                           $"руки на лице={_handsOnFace}, дробовик {gun}, наклон={Vector3.Angle(transform.up, Vector3.up):F0}°");
    }
}
