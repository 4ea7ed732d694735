// Stand-in for the game's local player: avatar, health, controller, grabber, voice, vision target and tumble.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerVoiceChat voiceChat;
    public PlayerVisionTarget PlayerVisionTarget;
    public PlayerTumble tumble;
    public PhysGrabber physGrabber;
    public Transform localCameraTransform;
    public string playerName = "Player";
    public bool isLocal = true;
    public bool isDisabled;
    public bool deadSet;

    void Awake()
    {
        if (isLocal)
        {
            instance = this;
        }
        photonView = GetComponent<PhotonView>();
        playerHealth = GetComponent<PlayerHealth>();
        voiceChat = GetComponent<PlayerVoiceChat>();
        PlayerVisionTarget = GetComponent<PlayerVisionTarget>();
        tumble = GetComponentInChildren<PlayerTumble>(true);
        physGrabber = GetComponentInChildren<PhysGrabber>(true);
        if (GameDirector.instance != null && !GameDirector.instance.PlayerList.Contains(this))
        {
            GameDirector.instance.PlayerList.Add(this);
        }
    }

    public void PlayerDeath(int enemyIndex)
    {
        if (deadSet)
        {
            return;
        }
        deadSet = true;
        physGrabber.ReleaseObject();
    }

    // Stand-in only: a dead player is back at the next level start.
    public void Revive()
    {
        deadSet = false;
        playerHealth.health = playerHealth.maxHealth;
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public int maxHealth = 100;
    public bool godMode;
    PlayerAvatar _avatar;

    void Awake() => _avatar = GetComponent<PlayerAvatar>();

    public void Heal(int healAmount, bool effect = true)
    {
        if (_avatar.deadSet || healAmount <= 0)
        {
            return;
        }
        health = Mathf.Min(maxHealth, health + healAmount);
    }

    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1)
    {
        if (godMode || _avatar.deadSet || damage <= 0)
        {
            return;
        }
        health = Mathf.Max(0, health - damage);
        if (health <= 0)
        {
            _avatar.PlayerDeath(enemyIndex);
        }
    }

    // Hurts a player from another client's view: the player's owner applies it.
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1)
    {
        if (_avatar.photonView == null || _avatar.photonView.IsMine)
        {
            Hurt(damage, savingGrace, enemyIndex);
        }
        else
        {
            _avatar.photonView.RPC("HurtOtherRPC", _avatar.photonView.Owner, damage, hurtPosition, savingGrace, enemyIndex);
        }
    }

    [PunRPC]
    void HurtOtherRPC(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex) => Hurt(damage, savingGrace, enemyIndex);
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public Rigidbody rb;
    public float MoveSpeed = 2.5f;
    public float SprintSpeed = 5f;
    public float EnergySprintDrain = 2f;
    public bool sprinting;
    public float EnergyStart = 40f;
    public float EnergyCurrent = 40f;
    public float InputDisableTimer;
    public Vector3 velocity;

    void Awake()
    {
        instance = this;
        playerAvatarScript = GetComponent<PlayerAvatar>();
        rb = GetComponent<Rigidbody>();
    }

    public void InputDisable(float time) => InputDisableTimer = Mathf.Max(InputDisableTimer, time);

    // Walks by the input at MoveSpeed per second of the game's delta time; sprinting is faster and drains energy.
    void Update()
    {
        if (InputDisableTimer > 0f)
        {
            InputDisableTimer -= Time.deltaTime;
        }
        var input = Vector3.ClampMagnitude(new Vector3(HostInput.Walk.x, 0f, HostInput.Walk.z), 1f);
        if (InputDisableTimer > 0f || playerAvatarScript.deadSet)
        {
            input = Vector3.zero;
        }
        sprinting = HostInput.Sprint && input != Vector3.zero && EnergyCurrent > 0f;
        if (sprinting)
        {
            EnergyCurrent = Mathf.Max(0f, EnergyCurrent - EnergySprintDrain * Time.deltaTime);
        }
        velocity = input * (sprinting ? SprintSpeed : MoveSpeed);
        transform.position += velocity * Time.deltaTime;
    }
}

// Holds one object in front of the camera, turned as the object asks; passes the use button to it.
public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public float grabDistance = 1f;

    void Awake() => playerAvatar = GetComponentInParent<PlayerAvatar>();

    public void GrabStart(PhysGrabObject target)
    {
        ReleaseObject();
        grabbedPhysGrabObject = target;
        grabbed = true;
        target.GrabStarted(this);
        HoldInFront();
    }

    public void ReleaseObject()
    {
        if (grabbedPhysGrabObject != null)
        {
            grabbedPhysGrabObject.GrabEnded(this);
        }
        grabbedPhysGrabObject = null;
        grabbed = false;
    }

    void LateUpdate()
    {
        if (grabbed && grabbedPhysGrabObject == null)
        {
            ReleaseObject();
        }
        if (grabbed)
        {
            HoldInFront();
        }
    }

    void HoldInFront()
    {
        var cam = playerAvatar.localCameraTransform;
        var held = grabbedPhysGrabObject.transform;
        held.position = cam.position + cam.forward * grabDistance + Vector3.up * grabbedPhysGrabObject.grabVerticalOffset;
        held.rotation = grabbedPhysGrabObject.turnOverride ? cam.rotation * grabbedPhysGrabObject.turnY * grabbedPhysGrabObject.turnX * grabbedPhysGrabObject.turnZ : cam.rotation;
        if (grabbedPhysGrabObject.rb != null)
        {
            grabbedPhysGrabObject.rb.position = held.position;
            grabbedPhysGrabObject.rb.rotation = held.rotation;
        }
    }
}

public class PlayerVoiceChat : MonoBehaviour
{
    public float pitchMultiplier = 1f;
    public float overridePitch = 1f;
    public float overridePitchTimer;
    public float overridePitchSpeedIn = 1f;
    public float overridePitchSpeedOut = 1f;
    public float overridePitchWobble;
    public float overridePitchWobbleSpeed;
    float _wobbleTime;

    // Pitch moves to the override over timeIn seconds, holds for overrideTime (wobbling), and returns over timeOut.
    public void OverridePitch(float pitch, float timeIn, float timeOut, float overrideTime = 0.1f, float pitchWobble = 0f, float pitchWobbleSpeed = 0f)
    {
        overridePitch = pitch;
        overridePitchSpeedIn = timeIn;
        overridePitchSpeedOut = timeOut;
        overridePitchTimer = overrideTime;
        overridePitchWobble = pitchWobble;
        overridePitchWobbleSpeed = pitchWobbleSpeed;
    }

    void Update()
    {
        var target = 1f;
        var time = overridePitchSpeedOut;
        if (overridePitchTimer > 0f)
        {
            overridePitchTimer -= Time.deltaTime;
            _wobbleTime += Time.deltaTime;
            target = overridePitch + overridePitchWobble * Mathf.Sin(_wobbleTime * overridePitchWobbleSpeed * Mathf.PI * 2f);
            time = overridePitchSpeedIn;
        }
        pitchMultiplier = Mathf.MoveTowards(pitchMultiplier, target, Time.deltaTime / Mathf.Max(0.01f, time));
    }
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool isTumbling;

    void Awake() => playerAvatar = GetComponentInParent<PlayerAvatar>();
}
