// Stand-in for the game's physics objects: grabbable objects, impacts, valuables and their presets.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PhysAttribute : ScriptableObject
{
    public float mass = 1f;
}

public class Durability : ScriptableObject
{
    public float fragility = 50f;
    public float durability = 50f;
}

public class PhysAudio : ScriptableObject
{
    public Sound impactLight;
    public Sound impactMedium;
    public Sound impactHeavy;
    public Sound breakLight;
    public Sound breakMedium;
    public Sound breakHeavy;
    public Sound destroy;
}

public class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }

    public Type VolumeType;
}

public class PhysGrabObject : MonoBehaviourPun
{
    public Rigidbody rb;
    public bool grabbed;
    public bool heldByLocalPlayer;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public bool turnOverride;
    public Quaternion turnX = Quaternion.identity;
    public Quaternion turnY = Quaternion.identity;
    public Quaternion turnZ = Quaternion.identity;
    public float grabVerticalOffset;
    public bool dead;
    float _turnTimer;
    float _verticalTimer;
    bool _gravity;

    void Awake() => rb = GetComponent<Rigidbody>();

    void Update()
    {
        playerGrabbing.RemoveAll(g => g == null);
        if (_turnTimer > 0f && (_turnTimer -= Time.deltaTime) <= 0f)
        {
            turnOverride = false;
        }
        if (_verticalTimer > 0f && (_verticalTimer -= Time.deltaTime) <= 0f)
        {
            grabVerticalOffset = 0f;
        }
    }

    // While it is called each frame, the held object is turned by these rotations relative to the camera.
    public void TurnXYZ(Quaternion _turnX, Quaternion _turnY, Quaternion _turnZ)
    {
        (turnX, turnY, turnZ) = (_turnX, _turnY, _turnZ);
        turnOverride = true;
        _turnTimer = 0.1f;
    }

    public void OverrideGrabVerticalPosition(float pos)
    {
        grabVerticalOffset = pos;
        _verticalTimer = 0.1f;
    }

    // The grab holds the body up: its gravity is off while someone holds it.
    internal void GrabStarted(PhysGrabber grabber)
    {
        if (rb != null && playerGrabbing.Count == 0)
        {
            (_gravity, rb.useGravity) = (rb.useGravity, false);
        }
        if (!playerGrabbing.Contains(grabber))
        {
            playerGrabbing.Add(grabber);
        }
        grabbed = true;
        heldByLocalPlayer = playerGrabbing.Any(g => g.playerAvatar == PlayerAvatar.instance);
    }

    internal void GrabEnded(PhysGrabber grabber)
    {
        if (playerGrabbing.Remove(grabber) && playerGrabbing.Count == 0 && rb != null)
        {
            rb.useGravity = _gravity;
        }
        grabbed = playerGrabbing.Count > 0;
        heldByLocalPlayer = playerGrabbing.Any(g => g.playerAvatar == PlayerAvatar.instance);
    }

    public void DestroyPhysGrabObject()
    {
        if (SemiFunc.IsMultiplayer() && photonView != null && photonView.ViewID != 0)
        {
            photonView.RPC("DestroyPhysGrabObjectRPC", RpcTarget.All);
        }
        else
        {
            DestroyPhysGrabObjectRPC();
        }
    }

    [PunRPC]
    void DestroyPhysGrabObjectRPC()
    {
        if (dead)
        {
            return;
        }
        dead = true;
        foreach (var grabber in playerGrabbing.ToArray())
        {
            grabber.ReleaseObject();
        }
        var attributes = GetComponent<ItemAttributes>();
        if (attributes != null && SemiFunc.IsMasterClientOrSingleplayer())
        {
            StatsManager.instance.ItemRemove(attributes.instanceName);
        }
        Destroy(gameObject);
    }
}

public class ValuableObject : MonoBehaviour
{
    public Value valuePreset;
    public ValuableVolume.Type volumeType;
    public PhysAudio audioPreset;
    public float audioPresetPitch = 1f;
    public PhysAttribute physAttributePreset;
    public Durability durabilityPreset;
    public float dollarValueOriginal;
    public float dollarValueCurrent;
    public bool dollarValueSet;

    // The host rolls the value within the preset's range.
    void Start()
    {
        if (!dollarValueSet && valuePreset != null && SemiFunc.IsMasterClientOrSingleplayer())
        {
            dollarValueOriginal = Mathf.Round(Random.Range(valuePreset.valueMin, valuePreset.valueMax));
            dollarValueCurrent = dollarValueOriginal;
            dollarValueSet = true;
        }
        var rb = GetComponent<Rigidbody>();
        if (rb != null && physAttributePreset != null)
        {
            rb.mass = physAttributePreset.mass;
        }
    }
}

public class NotValuableObject : MonoBehaviour
{
    public bool hasHealth = true;
    public bool healthDestroy = true;
    public float health = 100f;
    public Durability durabilityPreset;
    public PhysAudio audioPreset;
}

// Impacts of a grabbable object: a valuable breaks (losing value, destroyed at none), an item loses health, an enemy hit is stunned.
public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool destroyDisable;
    public bool isValuable;
    public bool isNotValuable;
    public ValuableObject valuableObject;
    public NotValuableObject notValuableObject;
    public float impactLightForce = 2f;
    public float impactHeavyForce = 6f;
    public float enemyStunTime = 2f;
    PhysGrabObject _grab;

    void Awake()
    {
        valuableObject = GetComponent<ValuableObject>();
        notValuableObject = GetComponent<NotValuableObject>();
        isValuable = valuableObject != null;
        isNotValuable = notValuableObject != null;
        _grab = GetComponent<PhysGrabObject>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnCollisionStay(Collision collision)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || _grab == null || _grab.dead)
        {
            return;
        }
        var mass = _grab.rb != null ? _grab.rb.mass : 1f;
        var force = collision.relativeVelocity.magnitude * mass;
        if (force < impactLightForce * 0.5f)
        {
            return;
        }
        var level = force < impactLightForce ? 0 : force < impactHeavyForce ? 1 : 2;
        var enemy = HurtCollider.EnemyOf(collision.transform);
        if (enemy != null && level > 0)
        {
            if (enemy.HasStateStunned)
            {
                enemy.StateStunned.Set(enemyStunTime * level);
            }
            if (enemy.HasHealth)
            {
                enemy.Health.Hurt(Mathf.RoundToInt(force), collision.relativeVelocity.normalized);
            }
        }
        var point = collision.contactCount > 0 ? collision.GetContact(0).point : transform.position;
        if (isValuable)
        {
            Break(level, point);
        }
        else if (isNotValuable)
        {
            Damage(level, point);
        }
    }

    void Break(int level, Vector3 point)
    {
        var preset = valuableObject.audioPreset;
        var loss = new[] { 0.1f, 0.25f, 0.5f }[level] * valuableObject.dollarValueOriginal;
        valuableObject.dollarValueCurrent = Mathf.Max(0f, valuableObject.dollarValueCurrent - loss);
        if (valuableObject.dollarValueCurrent <= 0f && !destroyDisable)
        {
            preset?.destroy?.Play(point, 1f, 1f, 1f, 1f);
            _grab.DestroyPhysGrabObject();
            return;
        }
        var sound = preset == null ? null : level == 0 ? preset.breakLight : level == 1 ? preset.breakMedium : preset.breakHeavy;
        sound?.Play(point, 1f, 1f, 1f, 1f);
    }

    void Damage(int level, Vector3 point)
    {
        var preset = notValuableObject.audioPreset;
        var sound = preset == null ? null : level == 0 ? preset.impactLight : level == 1 ? preset.impactMedium : preset.impactHeavy;
        sound?.Play(point, 1f, 1f, 1f, 1f);
        if (!notValuableObject.hasHealth || destroyDisable)
        {
            return;
        }
        notValuableObject.health -= new[] { 5f, 20f, 50f }[level];
        if (notValuableObject.health <= 0f && notValuableObject.healthDestroy)
        {
            _grab.DestroyPhysGrabObject();
        }
    }
}
