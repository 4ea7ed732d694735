/*
 * Builds each valuable by cloning a tiny vanilla keycard valuable and giving it its own value
 * range and a loaded mesh with materials. Box colliders are resized to that mesh, and consumable
 * or phone behaviour is added as needed. Each clone is then registered with REPOLib. The clones
 * are parented under one inactive holder that survives scene loads. HealEffect is loaded first so
 * consumables can play it later.
 */
using System.Collections.Generic;
using BuckshotRoulette.Core;
using REPOLib.Modules;
using UnityEngine;

namespace BuckshotRoulette.Valuables;

internal static class CustomValuables
{
    /// <summary>
    /// Kind adds a ConsumableValuable of that kind and Phone adds a BurnerPhone; either may be
    /// unset, as for the phone, whose Kind stays null.
    /// </summary>
    private sealed class Def
    {
        public string Name;
        public string Model;
        public float MinValue;
        public float MaxValue;
        public ConsumableKind? Kind;
        public bool Phone;
    }

    private static readonly Def[] Defs =
    [
        new() { Name = "Valuable Beer Can", Model = "beer_can", MinValue = 500f, MaxValue = 1000f, Kind = ConsumableKind.Beer },
        new() { Name = "Valuable Burner Phone", Model = "burner_phone", MinValue = 500f, MaxValue = 1000f, Phone = true },
        new() { Name = "Valuable Cigarette Pack", Model = "cigarette_pack", MinValue = 200f, MaxValue = 500f, Kind = ConsumableKind.Cigarettes },
        new() { Name = "Valuable Expired Medicine", Model = "expired_medicine", MinValue = 200f, MaxValue = 500f, Kind = ConsumableKind.Medicine },
    ];

    /// <summary>
    /// Only prefab references that REPOLib returns non-null are kept here.
    /// </summary>
    public static readonly List<PrefabRef> Registered = [];

    internal const string Template = "Valuables/01 Tiny/Valuable Arctic Keycard";
    private static Transform _holder;

    public static void RegisterAll()
    {
        // Runs before the template check, so heal effects load even when valuable registration
        // aborts.
        HealEffect.Load();

        var template = Resources.Load<GameObject>(Template);
        if (template == null)
        {
            Plugin.Log.LogError("Шаблон ценности не найден: " + Template);
            return;
        }

        // Clones under an inactive parent stay inactive in the hierarchy until spawned, and
        // DontDestroyOnLoad keeps them across scene changes.
        _holder = new GameObject("BuckshotRoulette Prefabs").transform;
        _holder.gameObject.SetActive(false);
        Object.DontDestroyOnLoad(_holder.gameObject);

        foreach (var def in Defs)
        {
            // An exception in one definition is logged, and the loop goes on with the remaining
            // definitions.
            try
            {
                var prefab = REPOLib.Modules.Valuables.RegisterValuable(Build(template, def));
                if (prefab != null) Registered.Add(prefab);
                Plugin.Log.LogInfo($"Ценность зарегистрирована: {def.Name} ({def.MinValue}..{def.MaxValue})");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"Не удалось собрать {def.Name}: {ex}");
            }
        }
    }

    private static GameObject Build(GameObject template, Def def)
    {
        var go = Object.Instantiate(template, _holder);
        go.name = def.Name;

        var valuable = go.GetComponent<ValuableObject>();

        // Each valuable gets a new Value instance, so its range, e.g. 200..500 for cigarettes,
        // never alters the template's own preset.
        var value = ScriptableObject.CreateInstance<Value>();
        value.name = def.Name + " Value";
        value.valueMin = def.MinValue;
        value.valueMax = def.MaxValue;
        valuable.valuePreset = value;

        valuable.volumeType = ValuableVolume.Type.Tiny;

        if (def.Kind == ConsumableKind.Beer) BeerAudio.Configure(valuable);

        // Expects the template to have a child "Object" holding "Mesh"; if either is missing, a
        // later call throws and RegisterAll logs it.
        var objectTransform = go.transform.Find("Object");
        var meshTransform = objectTransform.Find("Mesh");
        PrefabUtil.ResetLocal(objectTransform);
        PrefabUtil.ResetLocal(meshTransform);

        var filter = meshTransform.GetComponent<MeshFilter>();
        var renderer = meshTransform.GetComponent<MeshRenderer>();

        var model = ModelLoader.Load(def.Model);
        filter.sharedMesh = model.Mesh;
        renderer.sharedMaterials = model.Materials;

        // Boxes, inactive ones included, have their transforms reset and take the mesh's local
        // bounds. For example, bounds centred at (0, 0.05, 0) with size (0.06, 0.1, 0.06) become
        // exactly the box's center and size.
        foreach (var box in go.GetComponentsInChildren<BoxCollider>(true))
        {
            PrefabUtil.ResetLocal(box.transform);
            box.center = model.Mesh.bounds.center;
            box.size = model.Mesh.bounds.size;

            var boxFilter = box.GetComponent<MeshFilter>();
            if (boxFilter != null) boxFilter.sharedMesh = model.Mesh;
        }

        if (def.Kind != null)
            go.AddComponent<ConsumableValuable>().Kind = def.Kind.Value;
        if (def.Phone)
            go.AddComponent<BurnerPhone>();

        return go;
    }
}
