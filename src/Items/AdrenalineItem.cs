using System.Collections;
using BuckshotRoulette.Core;
using Photon.Pun;
using UnityEngine;

namespace BuckshotRoulette.Items;

/// <summary>
/// Builds the adrenaline prefab by cloning the small health pack and swapping its model, as
/// HandcuffsItem does. If the template is missing or registration fails, it only logs, and Item
/// stays null.
/// </summary>
internal static class AdrenalineItem
{
    private const string TemplatePath = "Items/Item Health Pack Small";
    private const string ItemName = "Item Adrenaline";
    public static Item Item { get; private set; }

    public static void Register(Transform holder)
    {
        var template = Resources.Load<GameObject>(TemplatePath);
        if (template == null)
        {
            Plugin.Log.LogError($"Шаблон адреналина не найден: {TemplatePath}");
            return;
        }

        var obj = Object.Instantiate(template, holder);
        obj.name = ItemName;
        Object.DestroyImmediate(obj.GetComponent<ItemHealthPack>());
        foreach (var childName in new[] { "Heal Effects", "Reject Effect", "Light" })
        {
            var child = obj.transform.Find(childName);
            if (child != null)
            {
                Object.DestroyImmediate(child.gameObject);
            }
        }

        PrefabUtil.DisableDeadEvents(obj);
        PrefabUtil.MakeDurableTool(obj);
        var model = ModelLoader.Load("adrenaline");
        var mesh = obj.transform.Find("Mesh");
        PrefabUtil.ResetLocal(mesh);
        mesh.GetComponent<MeshFilter>().sharedMesh = model.Mesh;
        mesh.GetComponent<MeshRenderer>().sharedMaterials = model.Materials;
        foreach (var collider in obj.GetComponentsInChildren<BoxCollider>(true))
        {
            PrefabUtil.ResetLocal(collider.transform);
            collider.center = model.Mesh.bounds.center;
            collider.size = model.Mesh.bounds.size;
            var colliderMesh = collider.GetComponent<MeshFilter>();
            if (colliderMesh != null)
            {
                colliderMesh.sharedMesh = model.Mesh;
            }
        }

        var attributes = obj.GetComponent<ItemAttributes>();
        // A copy of the Item asset, so the health pack's own item keeps its name and price.
        var item = Object.Instantiate(attributes.item);
        item.name = ItemName;
        item.itemName = Texts.T("Адреналин", "Adrenaline");
        item.itemNameLocalized = null;
        item.itemType = SemiFunc.itemType.tool;
        var itemValue = ScriptableObject.CreateInstance<Value>();
        itemValue.name = "Item Adrenaline Value";
        itemValue.valueMin = 2000f;
        itemValue.valueMax = 3000f;
        item.value = itemValue;
        attributes.item = item;
        obj.AddComponent<Adrenaline>();
        if (REPOLib.Modules.Items.RegisterItem(attributes) == null)
        {
            Plugin.Log.LogError("Адреналин не зарегистрирован");
            return;
        }

        Item = item;
        Plugin.Log.LogInfo("Предмет зарегистрирован: " + ItemName);
    }
}

/// <summary>
/// Адреналин — расходник: по нажатию держащий получает окно, в котором мир идёт в десять раз
/// медленнее (AdrenalineTime). Окно открывает только мастер; после успеха предмет удаляется.
/// </summary>
internal sealed class Adrenaline : MonoBehaviour
{
    private PhysGrabObject _grab;
    private PhotonView _view;
    private ItemAttributes _attributes;
    private bool _used;
    private float _requestCooldown;

    private void Awake()
    {
        _grab = GetComponent<PhysGrabObject>();
        _view = GetComponent<PhotonView>();
        _attributes = GetComponent<ItemAttributes>();
    }

    private void Update()
    {
        // 0.5 s between requests, even when the host never answers the last one.
        if (_requestCooldown > 0f) _requestCooldown -= Time.unscaledDeltaTime;

        if (_used || _requestCooldown > 0f || !_grab.heldByLocalPlayer
            || PlayerController.instance == null || PlayerController.instance.InputDisableTimer > 0f
            || !SemiFunc.InputDown(InputKey.Interact))
            return;

        _requestCooldown = 0.5f;
        if (SemiFunc.IsMultiplayer())
        {
            if (_view != null) _view.RPC(nameof(UseRequestRPC), RpcTarget.MasterClient);
        }
        else
        {
            TryUse(PlayerAvatar.instance);
        }
    }

    [PunRPC]
    private void UseRequestRPC(PhotonMessageInfo info = default)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || info.Sender == null || _used || _grab == null)
            return;

        // Держащий — тот из схвативших предмет, кто прислал запрос.
        foreach (var grabber in _grab.playerGrabbing)
        {
            var player = grabber != null ? grabber.playerAvatar : null;
            if (player != null && player.photonView != null && player.photonView.OwnerActorNr == info.Sender.ActorNumber)
            {
                TryUse(player);
                return;
            }
        }
    }

    private void TryUse(PlayerAvatar holder)
    {
        // The item is spent only when the window really opened.
        if (_used || AdrenalineTime.Instance == null || !AdrenalineTime.Instance.TryActivate(holder))
            return;

        _used = true;
        StatsManager.instance.ItemRemove(_attributes.instanceName);
        _attributes.DisableUI(true);
        Plugin.Log.LogInfo($"Адреналин: {holder.name} ускорен на {Logic.AdrenalineWindow.Duration} с");
        StartCoroutine(DestroyAfterUse());
    }

    private IEnumerator DestroyAfterUse()
    {
        // Real time, since the world has just been slowed down.
        yield return new WaitForSecondsRealtime(0.2f);
        if (_grab != null && SemiFunc.IsMasterClientOrSingleplayer())
            _grab.DestroyPhysGrabObject();
    }
}
