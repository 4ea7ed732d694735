/*
 * Makes a held valuable consumable once. While the local player holds it, a prompt is shown, and
 * pressing interact applies beer, cigarette or medicine effects to that player, then darkens the
 * item. An RPC tells the other clients to mark their copy used, to apply the drunk voice to the
 * drinker for beer, and to play the heal effect when healing happened.
 */
using Photon.Pun;
using UnityEngine;

namespace BuckshotRoulette.Valuables;

/// <summary>
/// Пиво, сигареты, таблетки: взять в руки, нажать кнопку взаимодействия — почувствовать. Один раз на предмет.
/// </summary>
internal sealed class ConsumableValuable : MonoBehaviour
{
    public ConsumableKind Kind;

    PhotonView? _view;
    PhysGrabObject? _grab;
    bool _used;
    /// <summary>
    /// Set only when a medicine roll heals, and sent to the other clients as the healed flag.
    /// </summary>
    bool _healed;

    const float DrunkSeconds = 10f;
    const float DrunkPitch = 0.82f;
    const float DrunkWobble = 0.14f;
    const float DrunkWobbleSpeed = 2.5f;

    void Awake() { _view = GetComponent<PhotonView>(); _grab = GetComponent<PhysGrabObject>(); }

    void Update()
    {
        // Only the client whose local player holds the item shows the prompt and can consume it.
        if (_used || _grab == null || !_grab.heldByLocalPlayer) return;
        var key = SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>");
        SemiFunc.UIItemInfoText(null, Label() + " <color=#FFFFFF>[" + key + "]</color>");
        if (!SemiFunc.InputDown(InputKey.Interact)) return;
        var player = PlayerAvatar.instance;
        if (player == null || player.playerHealth == null) return;
        // _used is set before the effects run, so one item is never consumed twice, even if
        // applying throws.
        _used = true;
        Apply(player);
        MarkUsedVisual();
        if (_view != null && _view.ViewID != 0)
            _view.RPC("UsedRPC", RpcTarget.Others, Kind != ConsumableKind.Medicine || _healed ? 1 : 0, player.photonView.ViewID);
    }

    /// <summary>Пьяный голос: пониженный питч с покачиванием.</summary>
    static void DrunkVoice(PlayerAvatar? player)
    {
        if (player != null && player.voiceChat != null)
            player.voiceChat.OverridePitch(DrunkPitch, 0.8f, 2.0f, DrunkSeconds, DrunkWobble, DrunkWobbleSpeed);
    }

    string Label() => Kind switch
    {
        ConsumableKind.Beer => Core.Texts.T("Выпить пиво", "Drink beer"),
        ConsumableKind.Cigarettes => Core.Texts.T("Выкурить сигарету", "Smoke a cigarette"),
        _ => Core.Texts.T("Принять лекарство", "Take medicine"),
    };

    void Apply(PlayerAvatar player)
    {
        var health = player.playerHealth;
        var max = health.maxHealth;
        var hpBefore = health.health;
        switch (Kind)
        {
            case ConsumableKind.Beer:
                // PercentOfMax rounds up: max 100 heals 10, and max 15 heals 2.
                health.Heal(Logic.Heal.PercentOfMax(max, 10), true);
                PlayerController.instance.EnergyCurrent = PlayerController.instance.EnergyStart; // обнулить утомляемость
                Core.EffectsHost.Instance.StartNausea(DrunkSeconds);
                DrunkVoice(player);
                HealEffect.Play(player.transform);
                break;
            case ConsumableKind.Cigarettes:
                health.Heal(Logic.Heal.PercentOfMax(max, 10), true);
                HealEffect.Play(player.transform);
                break;
            case ConsumableKind.Medicine:
                // With max 100 the roll gives +20 or -10, with equal odds.
                var delta = Logic.Medicine.RollDelta(max, new System.Random());
                if (delta > 0)
                {
                    health.Heal(delta, true);
                    HealEffect.Play(player.transform);
                    _healed = true;
                }
                else
                    health.Hurt(Mathf.Min(-delta, Mathf.Max(0, health.health - 1)), false);
                break;
        }
        Plugin.Log.LogInfo($"{Kind}: HP {hpBefore} -> {health.health} (макс {max})");
    }

    void MarkUsedVisual()
    {
        // Renderer.materials returns per-renderer material instances, so only this object is
        // darkened. Multiplying the color also scales its alpha.
        foreach (var renderer in GetComponentsInChildren<MeshRenderer>())
            foreach (var mat in renderer.materials)
            {
                mat.SetColor("_Color", mat.GetColor("_Color") * 0.35f);
                mat.SetColor("_EmissionColor", Color.black);
            }
    }

    [PunRPC]
    void UsedRPC(int healed, int userViewId)
    {
        _used = true;
        MarkUsedVisual();
        // Every client applies the drunk voice to the drinker's avatar, found from the view id
        // sent with the RPC.
        if (Kind == ConsumableKind.Beer) DrunkVoice(SemiFunc.PlayerAvatarGetFromPhotonID(userViewId));
        if (healed != 1 || _grab == null) return;
        // The heal effect plays on each player currently grabbing the item on this client.
        foreach (var grabber in _grab.playerGrabbing)
            if (grabber != null && grabber.playerAvatar != null) HealEffect.Play(grabber.playerAvatar.transform);
    }
}
