// Stand-in for the game's items: item assets, attributes, toggle (use button), battery, health pack, melee and the truck charger.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;

public class Value : ScriptableObject
{
    public float valueMin;
    public float valueMax;
}

public class Item : ScriptableObject
{
    public string itemName;
    public LocalizedString itemNameLocalized;
    public string description;
    public SemiFunc.itemType itemType;
    public Value value;
    public int maxAmount = 1;
    public int maxAmountInShop = 1;
    public PrefabRef prefab;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public string instanceName;
    public string itemName;
    public bool shopItem;
    public Sprite icon;
    public bool hasIcon = true;
    public bool disableUI;

    void Start()
    {
        EnsureInstanceName();
        itemName = item != null ? item.itemName : name;
    }

    // The host enters a new item in the run's stats under a fresh instance name.
    internal void EnsureInstanceName()
    {
        if (string.IsNullOrEmpty(instanceName) && !shopItem && item != null && StatsManager.instance != null && SemiFunc.IsMasterClientOrSingleplayer())
        {
            instanceName = StatsManager.instance.ItemAdd(item.name);
        }
    }

    public void DisableUI(bool _disable) => disableUI = _disable;
}

public class ItemEquippable : MonoBehaviour
{
    public bool isEquipped;
}

// The use button of a held item: toggleImpulse the frame it is pressed, toggleState while it is held.
[DefaultExecutionOrder(-100)]
public class ItemToggle : MonoBehaviour
{
    public bool toggleState;
    public bool toggleImpulse;
    public UnityEvent onToggle = new UnityEvent();
    PhysGrabObject _grab;

    void Awake() => _grab = GetComponent<PhysGrabObject>();

    void Update()
    {
        var held = _grab != null && _grab.heldByLocalPlayer;
        toggleImpulse = held && SemiFunc.InputDown(InputKey.Use);
        toggleState = held && SemiFunc.InputHold(InputKey.Use);
        if (toggleImpulse)
        {
            onToggle.Invoke();
        }
    }
}

// Battery life in percent (0..100) shown as bars; the run's stats keep it per item instance.
public class ItemBattery : MonoBehaviour
{
    public int batteryBars = 6;
    public float batteryLife = 100f;
    public int batteryLifeInt = 6;
    public bool autoDrain = true;
    public bool isUnchargable;
    public bool hasBatteryVisuals = true;
    public bool onlyShowWhenItemToggleIsOn;
    public BatteryVisualLogic batteryVisualLogic;
    ItemAttributes _attributes;

    void Awake()
    {
        _attributes = GetComponent<ItemAttributes>();
        if (batteryVisualLogic == null)
        {
            batteryVisualLogic = GetComponentInChildren<BatteryVisualLogic>(true);
        }
    }

    void Start()
    {
        if (_attributes != null)
        {
            _attributes.EnsureInstanceName();
            batteryLife = StatsManager.instance.GetBatteryLevel(_attributes.instanceName);
        }
        batteryLifeInt = BatteryBarsGet();
        if (batteryVisualLogic != null)
        {
            batteryVisualLogic.batteryBars = batteryBars;
            batteryVisualLogic.BatteryBarsSet();
            batteryVisualLogic.BatteryBarsUpdate(batteryLifeInt, true);
        }
    }

    public int BatteryBarsGet() => Mathf.Clamp(Mathf.FloorToInt(batteryLife * batteryBars / 100f + 0.01f), 0, batteryBars);

    public void RemoveFullBar(int _bars) => SetLife(batteryLife - _bars * 100f / batteryBars);

    public void Drain(float amount) => SetLife(batteryLife - amount);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float ReceiveCharge(float amount)
    {
        if (isUnchargable)
        {
            return 0f;
        }
        var accepted = Mathf.Clamp(amount, 0f, 100f - batteryLife);
        SetLife(batteryLife + accepted);
        return accepted;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float TransferCharge(ItemBattery target, float amount)
    {
        var accepted = target.ReceiveCharge(Mathf.Min(amount, batteryLife));
        SetLife(batteryLife - accepted);
        return accepted;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChargeBattery(GameObject chargerObject, float chargeAmount)
    {
        if (!isUnchargable)
        {
            SetLife(batteryLife + chargeAmount);
        }
    }

    void SetLife(float life)
    {
        batteryLife = Mathf.Clamp(life, 0f, 100f);
        batteryLifeInt = BatteryBarsGet();
        if (batteryVisualLogic != null)
        {
            batteryVisualLogic.BatteryBarsUpdate(batteryLifeInt, false);
        }
        if (_attributes != null && StatsManager.instance != null)
        {
            StatsManager.instance.ItemUpdateStatBattery(_attributes.instanceName, Mathf.RoundToInt(batteryLife), true);
        }
    }
}

// The battery's bar display: one child object per bar, the charged ones active.
public class BatteryVisualLogic : MonoBehaviour
{
    public int batteryBars = 6;
    public int batteryBarsShown;

    public void BatteryBarsSet()
    {
        for (var i = transform.childCount - 1; i >= batteryBars; i--)
        {
            DestroyImmediate(transform.GetChild(i).gameObject);
        }
        for (var i = transform.childCount; i < batteryBars; i++)
        {
            var bar = new GameObject("Bar " + (i + 1));
            bar.transform.SetParent(transform, false);
            bar.transform.localPosition = new Vector3(0f, 0f, 0.03f * i);
        }
    }

    public void BatteryBarsUpdate(int bars, bool force = false)
    {
        batteryBarsShown = bars;
        for (var i = 0; i < transform.childCount; i++)
        {
            transform.GetChild(i).gameObject.SetActive(i < bars);
        }
    }
}

public class ItemHealthPack : MonoBehaviour
{
    public int healAmount = 25;
    public Sound soundUse;
    public Sound soundReject;
    public bool used;

    // Called by the item's toggle (a persistent listener): heals the holder once.
    public void OnToggle()
    {
        var grab = GetComponent<PhysGrabObject>();
        var player = grab.playerGrabbing.Count > 0 ? grab.playerGrabbing[0].playerAvatar : null;
        if (used || player == null)
        {
            return;
        }
        if (player.playerHealth.health >= player.playerHealth.maxHealth)
        {
            soundReject?.Play(transform.position);
            return;
        }
        used = true;
        player.playerHealth.Heal(healAmount);
        soundUse?.Play(transform.position);
        StatsManager.instance.ItemRemove(GetComponent<ItemAttributes>().instanceName);
        grab.DestroyPhysGrabObject();
    }
}

// A swing turns the weapon's hurt collider on for a moment.
public class ItemMelee : MonoBehaviour
{
    public HurtCollider hurtCollider;
    public float swingTime = 0.3f;
    public Sound soundSwing;
    public float swingTimer;
    ItemToggle _toggle;
    PhysGrabObject _grab;

    void Awake()
    {
        _toggle = GetComponent<ItemToggle>();
        _grab = GetComponent<PhysGrabObject>();
        if (hurtCollider == null)
        {
            hurtCollider = GetComponentInChildren<HurtCollider>(true);
        }
    }

    void Update()
    {
        if (_toggle != null && _toggle.toggleImpulse && swingTimer <= 0f)
        {
            Swing();
        }
        if (swingTimer > 0f)
        {
            swingTimer -= Time.deltaTime;
            if (swingTimer <= 0f)
            {
                hurtCollider.gameObject.SetActive(false);
            }
        }
    }

    public void Swing()
    {
        swingTimer = swingTime;
        hurtCollider.playerCausingHurt = _grab != null && _grab.playerGrabbing.Count > 0 ? _grab.playerGrabbing[0].playerAvatar : null;
        hurtCollider.gameObject.SetActive(true);
        soundSwing?.Play(transform.position);
    }
}

public class ItemStunBaton : MonoBehaviour
{
}

// Stand-in for the truck's charging station: charges the batteries put in it over time until full.
public class ChargingStation : MonoBehaviour
{
    public static ChargingStation instance;
    public float chargeRate = 20f;
    public List<ItemBattery> charging = new List<ItemBattery>();

    void Awake() => instance = this;

    void Update()
    {
        foreach (var battery in charging.ToArray())
        {
            var before = battery != null ? battery.batteryLife : 100f;
            if (battery != null && before < 100f)
            {
                battery.ChargeBattery(gameObject, chargeRate * Time.deltaTime);
            }
            if (battery == null || battery.batteryLife >= 100f || battery.batteryLife <= before)
            {
                charging.Remove(battery);
                EngineHost.Output(battery == null ? "[host] charger: item gone" : $"[host] charger: {battery.name} done at {battery.batteryLife:0}% ({battery.batteryLifeInt}/{battery.batteryBars} bars)");
            }
        }
    }
}
