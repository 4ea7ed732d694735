// Stand-in for the game's guns and damage: ItemGun with its bullets and flash, the laser gun, and HurtCollider.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public class ItemGun : MonoBehaviourPun
{
    public enum State { Idle, OutOfAmmo, Buildup, Shooting, Reloading }

    public State stateCurrent;
    public Transform gunMuzzle;
    public GameObject bulletPrefab;
    public GameObject muzzleFlashPrefab;
    public int numberOfBullets = 1;
    public float gunRandomSpread = 2f;
    public float gunRange = 50f;
    public float shootCooldown = 1f;
    public float batteryDrain = 10f;
    public bool batteryDrainFullBar;
    public int batteryDrainFullBars = 1;
    public float gunRecoilForce = 1f;
    public float investigateRadius = 15f;
    public Sound soundShoot;
    public Sound soundShootGlobal;
    public Sound soundNoAmmoClick;
    public HurtCollider hurtCollider;
    public float shootCooldownTimer;
    public float triggerAnimationTimer;
    ItemBattery _battery;
    PhysGrabObject _grab;
    ItemToggle _toggle;
    bool _laser;

    void Awake()
    {
        _battery = GetComponent<ItemBattery>();
        _grab = GetComponent<PhysGrabObject>();
        _toggle = GetComponent<ItemToggle>();
        _laser = GetComponent<ItemGunLaser>() != null;
    }

    void Update()
    {
        if (shootCooldownTimer > 0f)
        {
            shootCooldownTimer -= Time.deltaTime;
            if (shootCooldownTimer <= 0f && stateCurrent == State.Reloading)
            {
                stateCurrent = State.Idle;
            }
        }
        if (triggerAnimationTimer > 0f)
        {
            triggerAnimationTimer -= Time.deltaTime;
        }
        if (!_laser && _toggle != null && _toggle.toggleImpulse)
        {
            Shoot();
        }
    }

    public void StateSet(State _state)
    {
        stateCurrent = _state;
        if (_state == State.Reloading)
        {
            shootCooldownTimer = Mathf.Max(shootCooldownTimer, shootCooldown);
        }
    }

    public void StartTriggerAnimation() => triggerAnimationTimer = 0.2f;

    // The trigger: needs battery for a shot and the cooldown to be over, then fires for everyone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Shoot()
    {
        var needed = batteryDrainFullBar ? batteryDrainFullBars : 0;
        if (_battery != null && (_battery.batteryLife <= 0f || _battery.batteryLifeInt < needed))
        {
            soundNoAmmoClick?.Play(gunMuzzle.position);
            StartTriggerAnimation();
            return false;
        }
        if (shootCooldownTimer > 0f)
        {
            return false;
        }
        shootCooldownTimer = shootCooldown;
        if (SemiFunc.IsMultiplayer())
        {
            photonView.RPC("ShootRPC", RpcTarget.All);
        }
        else
        {
            ShootRPC();
        }
        return true;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootRPC(PhotonMessageInfo _info = default)
    {
        var master = SemiFunc.IsMasterClientOrSingleplayer();
        if (master && _battery != null)
        {
            if (batteryDrainFullBar)
            {
                _battery.RemoveFullBar(batteryDrainFullBars);
            }
            else
            {
                _battery.Drain(batteryDrain);
            }
        }
        soundShoot?.Play(gunMuzzle.position);
        soundShootGlobal?.Play(gunMuzzle.position);
        if (muzzleFlashPrefab != null)
        {
            var flash = Object.Instantiate(muzzleFlashPrefab, gunMuzzle.position, gunMuzzle.rotation, gunMuzzle);
            flash.GetComponent<ItemGunMuzzleFlash>()?.ActivateAllEffects();
        }
        SemiFunc.CameraShakeImpactDistance(gunMuzzle.position, 5f, 0.1f, 3f, 16f);
        StartTriggerAnimation();
        if (!master)
        {
            return;
        }
        if (_grab != null && _grab.rb != null)
        {
            _grab.rb.AddForceAtPosition(-gunMuzzle.forward * gunRecoilForce, gunMuzzle.position, ForceMode.Impulse);
        }
        if (investigateRadius > 0f && EnemyDirector.instance != null)
        {
            EnemyDirector.instance.SetInvestigate(transform.position, investigateRadius);
        }
        for (var i = 0; i < numberOfBullets; i++)
        {
            var direction = gunMuzzle.rotation * Quaternion.Euler(Random.Range(-gunRandomSpread, gunRandomSpread), Random.Range(-gunRandomSpread, gunRandomSpread), 0f) * Vector3.forward;
            var hit = HurtCollider.FirstHit(gunMuzzle.position, direction, gunRange, transform, out var point);
            if (SemiFunc.IsMultiplayer())
            {
                photonView.RPC("ShootBulletRPC", RpcTarget.All, point, hit);
            }
            else
            {
                ShootBulletRPC(point, hit);
            }
        }
    }

    // Spawns one bullet; its hurt collider becomes the gun's current one and hurts at the end point next frame.
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootBulletRPC(Vector3 _endPosition, bool _hit, PhotonMessageInfo _info = default)
    {
        var bullet = Object.Instantiate(bulletPrefab, gunMuzzle.position, gunMuzzle.rotation).GetComponent<ItemGunBullet>();
        hurtCollider = bullet.hurtCollider;
        hurtCollider.playerCausingHurt = _grab != null && _grab.playerGrabbing.Count > 0 ? _grab.playerGrabbing[0].playerAvatar : null;
        bullet.shootLineStart = gunMuzzle.position;
        bullet.hitPosition = _endPosition;
        bullet.bulletHit = _hit;
        bullet.ActivateAll();
    }
}

public class ItemGunBullet : MonoBehaviour
{
    public HurtCollider hurtCollider;
    public Vector3 shootLineStart;
    public Vector3 hitPosition;
    public bool bulletHit;
    public float lifetime = 0.25f;

    void Awake()
    {
        if (hurtCollider == null)
        {
            hurtCollider = GetComponentInChildren<HurtCollider>(true);
        }
    }

    public void ActivateAll()
    {
        transform.position = shootLineStart;
        hurtCollider.transform.position = hitPosition;
        hurtCollider.gameObject.SetActive(bulletHit);
        Destroy(gameObject, lifetime);
    }
}

public class ItemGunMuzzleFlash : MonoBehaviour
{
    public void ActivateAllEffects()
    {
        gameObject.SetActive(true);
        foreach (var particles in GetComponentsInChildren<ParticleSystem>(true))
        {
            particles.Play();
        }
        Destroy(gameObject, 0.5f);
    }
}

// The laser gun fires while its use button is held: a beam from the muzzle, draining the battery per second.
public class ItemGunLaser : MonoBehaviour
{
    public SemiLaser semiLaser;
    public float laserRange = 15f;
    ItemGun _gun;
    ItemBattery _battery;
    ItemToggle _toggle;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        _gun = GetComponent<ItemGun>();
        _battery = GetComponent<ItemBattery>();
        _toggle = GetComponent<ItemToggle>();
        if (semiLaser == null)
        {
            semiLaser = GetComponentInChildren<SemiLaser>(true);
        }
    }

    void Update()
    {
        if (_toggle == null || !_toggle.toggleState || _battery != null && _battery.batteryLife <= 0f)
        {
            return;
        }
        var muzzle = _gun.gunMuzzle;
        var hit = HurtCollider.FirstHit(muzzle.position, muzzle.forward, laserRange, transform, out var end);
        semiLaser.LaserActive(muzzle.position, end, hit, 0.1f, laserRange);
        if (SemiFunc.IsMasterClientOrSingleplayer() && _battery != null)
        {
            _battery.Drain(_gun.batteryDrain * Time.deltaTime);
        }
    }
}

// A beam that is on for the frames LaserActive is called in; its hurt collider sits at the beam's end while on.
public class SemiLaser : MonoBehaviour
{
    public HurtCollider hurtCollider;
    public bool isActive;
    public Vector3 startPosition;
    public Vector3 endPosition;
    public bool isHitting;
    int _activeFrame = -1;

    void Awake()
    {
        if (hurtCollider == null)
        {
            hurtCollider = GetComponentInChildren<HurtCollider>(true);
        }
    }

    public void LaserActive(Vector3 _startPosition, Vector3 _endPosition, bool _isHitting, float _width = 0.1f, float _range = 15f)
    {
        _activeFrame = Time.frameCount;
        startPosition = _startPosition;
        endPosition = _endPosition;
        isHitting = _isHitting;
        hurtCollider.transform.position = _endPosition;
        if (!isActive)
        {
            isActive = true;
            hurtCollider.gameObject.SetActive(true);
        }
    }

    void LateUpdate()
    {
        if (isActive && _activeFrame != Time.frameCount)
        {
            isActive = false;
            hurtCollider.gameObject.SetActive(false);
        }
    }
}

public class ItemCartLaser : MonoBehaviour
{
    public SemiLaser semiLaser;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (semiLaser == null)
        {
            semiLaser = GetComponentInChildren<SemiLaser>(true);
        }
    }
}

// Hurts what its collider's bounds touch each frame it is active: enemies through EnemyHurt, players through their health.
public class HurtCollider : MonoBehaviour
{
    public int enemyDamage = 10;
    public int playerDamage;
    public bool enemyLogic = true;
    public bool playerLogic = true;
    public bool enemyKill;
    public bool playerKill;
    public bool deathPit;
    public bool enemyStun;
    public float enemyStunTime = 2f;
    public float hitCooldown = 0.5f;
    public Enemy enemyHost;
    public PlayerAvatar playerCausingHurt;
    readonly Dictionary<Object, float> _hits = new Dictionary<Object, float>();

    void OnEnable() => _hits.Clear();

    void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }
        var own = GetComponent<Collider>();
        var bounds = own != null ? own.bounds : new Bounds(transform.position, Vector3.one * 0.2f);
        foreach (var other in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
        {
            if (other == own || !other.enabled || !bounds.Intersects(other.bounds))
            {
                continue;
            }
            var enemy = EnemyOf(other.transform);
            if (enemy != null && enemyLogic && Ready(enemy))
            {
                EnemyHurt(enemy);
                continue;
            }
            var player = other.GetComponentInParent<PlayerAvatar>();
            if (player != null && playerLogic && playerDamage > 0 && player != playerCausingHurt && Ready(player))
            {
                player.playerHealth.HurtOther(playerKill ? player.playerHealth.maxHealth : playerDamage, transform.position, false);
            }
        }
    }

    bool Ready(Object target)
    {
        if (_hits.TryGetValue(target, out var until) && Time.time < until)
        {
            return false;
        }
        _hits[target] = Time.time + hitCooldown;
        return true;
    }

    // Returns whether the enemy was hurt.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EnemyHurt(Enemy _enemy)
    {
        if (_enemy == null || _enemy == enemyHost || !_enemy.HasHealth || _enemy.Health.dead)
        {
            return false;
        }
        var center = _enemy.CenterTransform != null ? _enemy.CenterTransform.position : _enemy.transform.position;
        var direction = (center - transform.position).normalized;
        _enemy.Health.Hurt(enemyKill ? _enemy.Health.healthCurrent : enemyDamage, direction);
        if (enemyStun && _enemy.HasStateStunned)
        {
            _enemy.StateStunned.Set(enemyStunTime);
        }
        return true;
    }

    // Stand-in only: the enemy a collider belongs to (its body, controller or root).
    public static Enemy EnemyOf(Transform t)
    {
        var body = t.GetComponentInParent<EnemyRigidbody>();
        if (body != null && body.enemy != null)
        {
            return body.enemy;
        }
        var enemy = t.GetComponentInParent<Enemy>();
        if (enemy != null)
        {
            return enemy;
        }
        var parent = t.GetComponentInParent<EnemyParent>();
        return parent != null ? parent.Enemy : null;
    }

    // Stand-in only: the first solid thing a shot from a held item meets, skipping the item and its holder.
    public static bool FirstHit(Vector3 origin, Vector3 direction, float range, Transform item, out Vector3 point)
    {
        var hits = Physics.RaycastAll(origin, direction, range, ~0, QueryTriggerInteraction.Ignore);
        foreach (var hit in hits.OrderBy(h => h.distance))
        {
            if (hit.transform.IsChildOf(item) || hit.transform.GetComponentInParent<PlayerAvatar>() != null)
            {
                continue;
            }
            point = hit.point;
            return true;
        }
        point = origin + direction.normalized * range;
        return false;
    }
}
