/*
 * Keeps chosen rigidbodies moving at normal pace while the world clock is slowed, by giving each
 * body a factor: Compensation for bodies that AdrenalineTime counts as normal-time, 1 for all
 * others. Factor moves a body between factors by rescaling its velocity and the forces queued for
 * the step. BeforeSimulation runs late in each fixed step and scales damping, angular speed cap
 * and gravity for the simulation only; RestoreStepParameters runs early in the next fixed step and
 * undoes that, so other scripts read unscaled values. The wrappers let gameplay code read and
 * write velocity and forces in unscaled terms, and RestoreAll undoes everything when the effect
 * ends.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BuckshotRoulette.Items {
  internal static class AdrenalinePhysics {
    /// <summary>
    /// Returns the body's current factor and, when the wanted factor differs from the stored one,
    /// converts the body to it. An untracked body that wants 1 is not added to Bodies, so Bodies
    /// only holds bodies that have been compensated at some point.
    /// </summary>
    internal static float Factor(Rigidbody rb) {
      if (rb == null)
        return 1f;
      float target = AdrenalineTime.Active && AdrenalineTime.NormalBody(rb) ? AdrenalineTime.Compensation : 1f;
      Body body;
      if (!Bodies.TryGetValue(rb, out body)) {
        if (target == 1f)
          return 1f;
        body = new Body();
        Bodies.Add(rb, body);
      }
      // Going from 1 to 10 gives change 10: velocities are multiplied by 10, and the accumulated
      // force F gets F*99 added so that 100F acts, because moving 10 times faster in time
      // multiplies acceleration by 10 squared.
      if (!Mathf.Approximately(body.Factor, target)) {
        // Damping set by BeforeSimulation was based on the old factor, so it is put back first;
        // the new factor is applied at the next BeforeSimulation.
        RestoreParameters(rb, body);
        if (!rb.isKinematic) {
          float change = target / body.Factor;
          rb.linearVelocity *= change;
          rb.angularVelocity *= change;
          Vector3 force = rb.GetAccumulatedForce();
          Vector3 torque = rb.GetAccumulatedTorque();
          rb.AddForce(force * (change * change - 1f), ForceMode.Force);
          rb.AddTorque(torque * (change * change - 1f), ForceMode.Force);
        }
        body.Factor = target;
      }
      return target;
    }

    /// <summary>
    /// Called from AdrenalineTime.FixedUpdate, which runs early in each fixed step, to remove the
    /// damping scaling that BeforeSimulation left in place for the previous simulation step.
    /// </summary>
    internal static void RestoreStepParameters() {
      foreach (KeyValuePair<Rigidbody, Body> pair in Bodies) {
        if (pair.Key != null)
          RestoreParameters(pair.Key, pair.Value);
      }
    }

    /// <summary>
    /// A value is put back only if it still equals the scaled value BeforeSimulation wrote, so a
    /// value other code set in the meantime is kept. ParametersApplied keeps bodies whose values
    /// were never scaled from being touched.
    /// </summary>
    private static void RestoreParameters(Rigidbody rb, Body body) {
      if (!body.ParametersApplied)
        return;
      if (Mathf.Approximately(rb.linearDamping, body.Drag * body.Factor))
        rb.linearDamping = body.Drag;
      if (Mathf.Approximately(rb.angularDamping, body.AngularDrag * body.Factor))
        rb.angularDamping = body.AngularDrag;
      if (Mathf.Approximately(rb.maxAngularVelocity, body.MaxAngular * body.Factor))
        rb.maxAngularVelocity = body.MaxAngular;
      body.ParametersApplied = false;
    }

    /// <summary>
    /// Runs after other FixedUpdate scripts. Destroyed bodies are gathered into Removed first
    /// because the dictionary cannot be changed while it is being enumerated.
    /// </summary>
    internal static void BeforeSimulation() {
      Removed.Clear();
      foreach (KeyValuePair<Rigidbody, Body> pair in Bodies) {
        // Unity's overloaded null check is true for destroyed objects that are still held as keys.
        if (pair.Key == null)
          Removed.Add(pair.Key);
      }
      foreach (Rigidbody rb in Removed)
        Bodies.Remove(rb);
      foreach (KeyValuePair<Rigidbody, Body> pair in Bodies) {
        Rigidbody rb = pair.Key;
        Body body = pair.Value;
        // Brings the factor up to date; this may restore parameters but never adds or removes
        // entries, so the enumeration stays valid.
        float factor = Factor(rb);
        if (factor == 1f || rb.isKinematic || rb.IsSleeping())
          continue;
        // Unscaled values are saved again each step, so changes made by gameplay code since the
        // last restore are kept.
        body.Drag = rb.linearDamping;
        body.AngularDrag = rb.angularDamping;
        body.MaxAngular = rb.maxAngularVelocity;
        rb.linearDamping = body.Drag * factor;
        rb.angularDamping = body.AngularDrag * factor;
        rb.maxAngularVelocity = body.MaxAngular * factor;
        body.ParametersApplied = true;
        // Unity already applies gravity once, so factor*factor-1 more is added: with factor 10
        // that is 99 extra, giving 100 times gravity as acceleration.
        if (rb.useGravity)
          rb.AddForce(Physics.gravity * (factor * factor - 1f), ForceMode.Acceleration);
      }
    }

    /// <summary>
    /// Called when the world effect turns off. It undoes the velocity and queued-force scaling of
    /// every tracked body, bringing each back to factor 1, and then forgets all bodies.
    /// </summary>
    internal static void RestoreAll() {
      foreach (KeyValuePair<Rigidbody, Body> pair in Bodies) {
        Rigidbody rb = pair.Key;
        Body body = pair.Value;
        if (rb == null)
          continue;
        RestoreParameters(rb, body);
        if (rb.isKinematic || body.Factor == 1f)
          continue;
        rb.linearVelocity /= body.Factor;
        rb.angularVelocity /= body.Factor;
        // Force grew by the factor squared, so it is scaled by its inverse: with factor 10 the
        // queued force F gets F*(0.01-1) added, leaving 0.01F.
        float inverse = 1f / (body.Factor * body.Factor);
        rb.AddForce(rb.GetAccumulatedForce() * (inverse - 1f), ForceMode.Force);
        rb.AddTorque(rb.GetAccumulatedTorque() * (inverse - 1f), ForceMode.Force);
      }
      Bodies.Clear();
    }

    /// <summary>
    /// Impulse and velocity-change modes are flagged apart because they act at once rather than
    /// over the step; the multiplier itself comes from AdrenalineWindow.
    /// </summary>
    private static float ForceScale(Rigidbody rb, ForceMode mode) {
      return Logic.AdrenalineWindow.ForceMultiplier(Factor(rb), mode == ForceMode.Impulse || mode == ForceMode.VelocityChange);
    }
    /// <summary>
    /// Velocity accessors work in the body's own time: a compensated body stores factor times the
    /// velocity, so reads divide by the factor and writes multiply by it.
    /// </summary>
    internal static Vector3 GetLinearVelocity(Rigidbody rb) {
      float factor = Factor(rb);
      return rb.linearVelocity / factor;
    }
    internal static void SetLinearVelocity(Rigidbody rb, Vector3 value) {
      rb.linearVelocity = value * Factor(rb);
    }
    internal static Vector3 GetAngularVelocity(Rigidbody rb) {
      float factor = Factor(rb);
      return rb.angularVelocity / factor;
    }
    internal static void SetAngularVelocity(Rigidbody rb, Vector3 value) {
      rb.angularVelocity = value * Factor(rb);
    }
    internal static Vector3 GetPointVelocity(Rigidbody rb, Vector3 point) {
      float factor = Factor(rb);
      return rb.GetPointVelocity(point) / factor;
    }
    internal static Vector3 GetRelativePointVelocity(Rigidbody rb, Vector3 point) {
      float factor = Factor(rb);
      return rb.GetRelativePointVelocity(point) / factor;
    }
    /// <summary>
    /// Network values are multiplied by Time.timeScale to turn them into speed per real second,
    /// which keeps them independent of the local slowdown. Factor is called first so the stored
    /// velocity is at the current factor.
    /// </summary>
    internal static Vector3 NetworkLinearVelocity(Rigidbody rb) {
      Factor(rb);
      return rb.linearVelocity * Time.timeScale;
    }
    internal static Vector3 NetworkAngularVelocity(Rigidbody rb) {
      Factor(rb);
      return rb.angularVelocity * Time.timeScale;
    }
    internal static void SetNetworkLinearVelocity(Rigidbody rb, Vector3 value) {
      Factor(rb);
      // The 0.0001 floor avoids dividing by zero while time is paused.
      rb.linearVelocity = value / Mathf.Max(Time.timeScale, 0.0001f);
    }
    internal static void SetNetworkAngularVelocity(Rigidbody rb, Vector3 value) {
      Factor(rb);
      rb.angularVelocity = value / Mathf.Max(Time.timeScale, 0.0001f);
    }
    /// <summary>
    /// Unscaled time, so timing exchanged over the network is not stretched by the slowdown.
    /// </summary>
    internal static float NetworkTime() { return Time.unscaledTime; }
    internal static float NetworkDelta() { return Time.unscaledDeltaTime; }
    /// <summary>
    /// Each force wrapper scales the given amount through ForceScale and passes it on with the same
    /// mode; the overloads without a mode use ForceMode.Force.
    /// </summary>
    internal static void AddForce(Rigidbody rb, Vector3 value) { AddForce(rb, value, ForceMode.Force); }
    internal static void AddForce(Rigidbody rb, Vector3 value, ForceMode mode) { rb.AddForce(value * ForceScale(rb, mode), mode); }
    internal static void AddRelativeForce(Rigidbody rb, Vector3 value) { AddRelativeForce(rb, value, ForceMode.Force); }
    internal static void AddRelativeForce(Rigidbody rb, Vector3 value, ForceMode mode) { rb.AddRelativeForce(value * ForceScale(rb, mode), mode); }
    internal static void AddTorque(Rigidbody rb, Vector3 value) { AddTorque(rb, value, ForceMode.Force); }
    internal static void AddTorque(Rigidbody rb, Vector3 value, ForceMode mode) { rb.AddTorque(value * ForceScale(rb, mode), mode); }
    internal static void AddRelativeTorque(Rigidbody rb, Vector3 value) { AddRelativeTorque(rb, value, ForceMode.Force); }
    internal static void AddRelativeTorque(Rigidbody rb, Vector3 value, ForceMode mode) { rb.AddRelativeTorque(value * ForceScale(rb, mode), mode); }
    internal static void AddForceAtPosition(Rigidbody rb, Vector3 value, Vector3 point) { AddForceAtPosition(rb, value, point, ForceMode.Force); }
    internal static void AddForceAtPosition(Rigidbody rb, Vector3 value, Vector3 point, ForceMode mode) { rb.AddForceAtPosition(value * ForceScale(rb, mode), point, mode); }
    internal static void AddExplosionForce(Rigidbody rb, float force, Vector3 point, float radius) { AddExplosionForce(rb, force, point, radius, 0f, ForceMode.Force); }
    internal static void AddExplosionForce(Rigidbody rb, float force, Vector3 point, float radius, float lift) { AddExplosionForce(rb, force, point, radius, lift, ForceMode.Force); }
    /// <summary>
    /// Only the force magnitude is scaled; position, radius and lift pass through unchanged.
    /// </summary>
    internal static void AddExplosionForce(Rigidbody rb, float force, Vector3 point, float radius, float lift, ForceMode mode) { rb.AddExplosionForce(force * ForceScale(rb, mode), point, radius, lift, mode); }

    /// <summary>
    /// Per-body state: Factor is the scaling currently applied to the body's velocity, and the
    /// other fields hold the unscaled damping values saved by BeforeSimulation while
    /// ParametersApplied is set.
    /// </summary>
    private sealed class Body {
      public float Factor = 1f;
      public float Drag;
      public float AngularDrag;
      public float MaxAngular;
      public bool ParametersApplied;
    }

    /// <summary>
    /// Entries for destroyed bodies stay here until BeforeSimulation removes them.
    /// </summary>
    private static readonly Dictionary<Rigidbody, Body> Bodies = new Dictionary<Rigidbody, Body>();
    /// <summary>
    /// Scratch list reused so that BeforeSimulation does not allocate each step.
    /// </summary>
    private static readonly List<Rigidbody> Removed = new List<Rigidbody>();
  }

  /// <summary>
  /// The very late order lets BeforeSimulation see forces and values set by other FixedUpdate
  /// scripts, and lets LateUpdate raise animator speeds after other scripts have set them;
  /// AdrenalineTime, ordered very early, restores both.
  /// </summary>
  [DefaultExecutionOrder(32000)]
  internal sealed class AdrenalinePhysicsStep : MonoBehaviour {
    private void FixedUpdate() {
      if (AdrenalineTime.Active)
        AdrenalinePhysics.BeforeSimulation();
    }

    private void LateUpdate() {
      if (AdrenalineTime.Instance != null)
        AdrenalineTime.Instance.ApplyAnimations();
    }
  }
}
