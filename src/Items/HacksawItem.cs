/*
 * Builds a hacksaw item at runtime from a clone of the small health pack prefab. It removes the
 * healing component and effect children, makes the clone a durable tool with the hacksaw mesh and
 * fitted colliders, and gives it a cloned item definition with its own name, type and value range.
 * It then adds the Hacksaw behaviour and registers the item with REPOLib. Item is set only after
 * registration succeeds.
 */
using BuckshotRoulette.Core;
using UnityEngine;

namespace BuckshotRoulette.Items;

internal static class HacksawItem
{
    public static Item Item { get; private set; }

    private const string TemplatePath = "Items/Item Health Pack Small";
    private const string ItemName = "Item Hacksaw";

    public static void Register(Transform holder)
    {
        var template = Resources.Load<GameObject>(TemplatePath);
        if (template == null)
        {
            Plugin.Log.LogError("Шаблон ножовки не найден: " + TemplatePath);
            return;
        }

        var instance = Object.Instantiate(template, holder);
        instance.name = ItemName;
        // DestroyImmediate removes the component and children at once, so the lookups and
        // registration below no longer see them.
        Object.DestroyImmediate(instance.GetComponent<ItemHealthPack>());
        foreach (var childName in new[] { "Heal Effects", "Reject Effect", "Light" })
        {
            var child = instance.transform.Find(childName);
            if (child != null)
            {
                Object.DestroyImmediate(child.gameObject);
            }
        }
        var stripped = PrefabUtil.DisableDeadEvents(instance);
        Plugin.Log.LogInfo($"Ножовка: отключено вызовов удалённых целей: {stripped}");
        PrefabUtil.MakeDurableTool(instance);
        var model = BuckshotRoulette.Core.ModelLoader.Load("hacksaw");
        var visual = instance.transform.Find("Mesh");
        PrefabUtil.ResetLocal(visual);
        visual.GetComponent<MeshFilter>().sharedMesh = model.Mesh;
        visual.GetComponent<MeshRenderer>().sharedMaterials = model.Materials;
        // Each box collider gets a zeroed local transform and takes its centre and size from the
        // mesh bounds, so it fits the new model.
        foreach (var collider in instance.GetComponentsInChildren<BoxCollider>(true))
        {
            PrefabUtil.ResetLocal(collider.transform);
            collider.center = model.Mesh.bounds.center;
            collider.size = model.Mesh.bounds.size;
            var mesh = collider.GetComponent<MeshFilter>();
            if (mesh != null)
            {
                mesh.sharedMesh = model.Mesh;
            }
        }
        var attributes = instance.GetComponent<ItemAttributes>();
        // Changes go to a copy of the item definition, so the health pack's own shared definition
        // is left as it was.
        var def = Object.Instantiate(attributes.item);
        def.name = ItemName;
        def.itemName = Texts.T("Ножовка", "Hacksaw");
        def.itemNameLocalized = null;
        def.itemType = SemiFunc.itemType.tool;
        var value = ScriptableObject.CreateInstance<Value>();
        value.name = "Item Hacksaw Value";
        // A new Value asset gives this item its own value range, from 500 to 1250.
        value.valueMin = 500f;
        value.valueMax = 1250f;
        def.value = value;
        attributes.item = def;
        instance.AddComponent<Hacksaw>();
        // A null result means registration failed, and Item stays unset.
        if (REPOLib.Modules.Items.RegisterItem(attributes) == null)
        {
            Plugin.Log.LogError("Ножовка не зарегистрирована");
            return;
        }

        Item = def;
        Plugin.Log.LogInfo("Предмет зарегистрирован: " + ItemName);
    }
}
