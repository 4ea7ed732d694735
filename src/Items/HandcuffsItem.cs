/*
 * Builds a handcuffs tool item by cloning the small health pack prefab under the given holder,
 * removing its healing component and effect children, and swapping in the loaded handcuffs model.
 * It then gives the item its own Item asset and fixed value, attaches the Handcuffs behaviour and
 * registers it through REPOLib. Item stays null if the template is missing or registration fails.
 * VisualModel is set before registration runs, so it can be non-null even when Item is null.
 */
using BuckshotRoulette.Core;
using UnityEngine;

namespace BuckshotRoulette.Items;

internal static class HandcuffsItem
{
    private const string TemplatePath = "Items/Item Health Pack Small";
    private const string ItemName = "Item Handcuffs";
    public static Item? Item { get; private set; }
    public static ModelLoader.Model? VisualModel { get; private set; }

    public static void Register(Transform holder)
    {
        var template = Resources.Load<GameObject>(TemplatePath);
        if (template == null)
        {
            Plugin.Log.LogError($"Шаблон наручников не найден: {TemplatePath}");
            return;
        }

        var obj = Object.Instantiate(template, holder);
        obj.name = ItemName;
        // DestroyImmediate rather than Destroy, so the healing component and effect children are
        // gone before the clone is edited and registered within this same call.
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
        VisualModel = ModelLoader.Load("handcuffs");
        // The mesh and collider bounds use the copy scaled by 1.6, while the materials are taken
        // from the unscaled VisualModel.
        var model = ModelLoader.Scaled(VisualModel, 1.6f);
        var mesh = obj.transform.Find("Mesh");
        PrefabUtil.ResetLocal(mesh);
        mesh.GetComponent<MeshFilter>().sharedMesh = model.Mesh;
        mesh.GetComponent<MeshRenderer>().sharedMaterials = VisualModel.Materials;
        // Passing true includes inactive children, so every box collider is refitted to the scaled
        // mesh bounds, not just the active ones.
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
        // The template's Item asset is cloned so that renaming, retyping and revaluing it leave
        // the health pack's own asset untouched.
        var item = Object.Instantiate(attributes.item);
        item.name = ItemName;
        item.itemName = Texts.T("Наручники", "Handcuffs");
        item.itemNameLocalized = null;
        item.itemType = SemiFunc.itemType.tool;
        var itemValue = ScriptableObject.CreateInstance<Value>();
        itemValue.name = "Item Handcuffs Value";
        // Equal minimum and maximum make the value a fixed 3750 instead of a random roll.
        itemValue.valueMin = 3750f;
        itemValue.valueMax = 3750f;
        item.value = itemValue;
        attributes.item = item;
        attributes.icon = null;
        attributes.hasIcon = false;
        obj.AddComponent<Handcuffs>();
        if (REPOLib.Modules.Items.RegisterItem(attributes) == null)
        {
            Plugin.Log.LogError("Наручники не зарегистрированы");
            return;
        }

        Item = item;
        Plugin.Log.LogInfo("Предмет зарегистрирован: " + ItemName);
    }
}
