using UnityEngine;

namespace BuckshotRoulette.Dealer;

// Центр масс и инерция тела дилера. В оглушении центр масс переносится
// в голову, а качение тела после короткого кувырка гасится.
internal sealed class DealerPhysics : MonoBehaviour
{
    public Vector3 HeadCenter;
    public float HeadRadius;

    // Сколько секунд после оглушения тело катится свободно.
    private const float TumbleSeconds = 0.5f;

    // Скорость затухания качения после кувырка.
    private const float RollDamping = 3f;

    // Тензор инерции на единицу массы в обычном состоянии.
    private static readonly Vector3 InertiaPerMass = new(0.28f, 0.1f, 0.28f);

    private Rigidbody _rb = null!;
    private bool _stunned;
    private float _stunTime;

    private void Awake() => _rb = GetComponent<Rigidbody>();

    /// <summary>
    /// Apply returns early until Awake has found the Rigidbody.
    /// </summary>
    private void OnEnable() => Apply();
    private void Start() => Apply();

    public void SetStunned(bool stunned)
    {
        _stunned = stunned;
        _stunTime = 0f;
        Apply();
    }

    private void FixedUpdate()
    {
        // A kinematic body is left alone, and the tumble timer does not advance.
        if (!_stunned || _rb.isKinematic) return;
        _stunTime += Time.fixedDeltaTime;
        if (_stunTime < TumbleSeconds) return;

        // Example: at a 0.02 s step, each step keeps exp(-0.06) ≈ 0.94, so about 95% of spin and
        // horizontal speed is gone after a second. Vertical speed is kept, so falling is
        // unaffected.
        var decay = Mathf.Exp(-RollDamping * Time.fixedDeltaTime);
        _rb.angularVelocity *= decay;
        var v = _rb.linearVelocity;
        _rb.linearVelocity = new Vector3(v.x * decay, v.y, v.z * decay);
    }

    private void Apply()
    {
        if (_rb == null)
            return;

        _rb.inertiaTensorRotation = Quaternion.identity;

        if (_stunned)
        {
            // Инерция сплошного шара головы.
            _rb.centerOfMass = HeadCenter;
            // 2/5·m·r²: with mass 1 and radius 0.37, this gives about 0.055 on every axis.
            _rb.inertiaTensor = Vector3.one * (0.4f * _rb.mass * HeadRadius * HeadRadius);
            return;
        }

        _rb.centerOfMass = Vector3.zero;
        // Scales with the current mass, so a mass change only takes effect on the next Apply.
        _rb.inertiaTensor = InertiaPerMass * _rb.mass;
    }
}
