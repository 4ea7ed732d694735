/*
 * Builds the repeller item from the small health pack prefab, in the same way as the handcuffs. It
 * splits the loaded model into a body mesh and one mesh per charge indicator so that Jammer can
 * recolor each one separately. Register sets ChargedMaterial and EmptyMaterial, which Jammer uses
 * when updating its indicators. It also creates the Charge_N children that Jammer.Awake looks up.
 * It sets up an ItemBattery only to display the charges, attaches Jammer, and throws if the
 * template is missing or REPOLib registration fails.
 */
using BuckshotRoulette.Core;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BuckshotRoulette.Items;

internal static class JammerItem
{
    internal const float ModelScale = 1.8f;
    public static Item? Item { get; private set; }
    internal static Material? ChargedMaterial { get; private set; }
    internal static Material? EmptyMaterial { get; private set; }

    public static void Register(Transform holder)
    {
        var template = Resources.Load<GameObject>("Items/Item Health Pack Small");
        if (template == null)
        {
            throw new InvalidOperationException("Не найден шаблон глушилки");
        }

        var obj = UnityEngine.Object.Instantiate(template, holder);
        obj.name = "Item Ultrasonic Jammer";
        UnityEngine.Object.DestroyImmediate(obj.GetComponent<ItemHealthPack>());
        foreach (var childName in new[] { "Heal Effects", "Reject Effect", "Light" })
        {
            var child = obj.transform.Find(childName);
            if (child != null)
            {
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
        }

        PrefabUtil.DisableDeadEvents(obj);
        PrefabUtil.MakeDurableTool(obj);
        var source = ModelLoader.Load("jammer");
        var sourceModel = ModelLoader.Scaled(source, ModelScale);
        var mesh = obj.transform.Find("Mesh");
        PrefabUtil.ResetLocal(mesh);
        // Copies the mesh so that cutting its submeshes leaves the scaled model's mesh intact for
        // the indicators and colliders.
        var body = UnityEngine.Object.Instantiate(sourceModel.Mesh);
        body.name = "Jammer Body";
        // Keeps only submesh 0 as the body; the geometry in submesh 1 is rebuilt per indicator
        // below.
        body.subMeshCount = 1;
        mesh.GetComponent<MeshFilter>().sharedMesh = body;
        // Material 0 paints the body, and material 1 becomes the lit indicator material.
        mesh.GetComponent<MeshRenderer>().sharedMaterials = [sourceModel.Materials[0]];
        ChargedMaterial = sourceModel.Materials[1];
        // The empty material is a dark, non-emissive copy of the charged one.
        EmptyMaterial = new Material(ChargedMaterial) { name = "Jammer Empty Charge" };
        EmptyMaterial.SetColor("_Color", new Color(0.06f, 0.045f, 0.02f));
        EmptyMaterial.SetColor("_EmissionColor", Color.black);
        EmptyMaterial.DisableKeyword("_EMISSION");
        for (var i = 0; i < Logic.JammerCharges.Capacity; i++)
        {
            var indicator = new GameObject($"Charge_{i + 1}");
            indicator.transform.SetParent(mesh, false);
            indicator.AddComponent<MeshFilter>().sharedMesh = IndicatorMesh(sourceModel.Mesh, i);
            indicator.AddComponent<MeshRenderer>().sharedMaterial = ChargedMaterial;
        }

        foreach (var collider in obj.GetComponentsInChildren<BoxCollider>(true))
        {
            PrefabUtil.ResetLocal(collider.transform);
            collider.center = sourceModel.Mesh.bounds.center;
            collider.size = sourceModel.Mesh.bounds.size;
            var colliderMesh = collider.GetComponent<MeshFilter>();
            // Skips the Mesh transform itself so the body mesh set above is not replaced by the
            // full model.
            if (colliderMesh != null && colliderMesh.transform != mesh)
            {
                colliderMesh.sharedMesh = sourceModel.Mesh;
            }
        }
        var attributes = obj.GetComponent<ItemAttributes>();
        var item = UnityEngine.Object.Instantiate(attributes.item);
        item.name = "Item Ultrasonic Jammer";
        item.itemName = Texts.T("Глушилка", "Ultrasonic Repeller");
        item.itemNameLocalized = null;
        item.itemType = SemiFunc.itemType.tool;
        var valueData = ScriptableObject.CreateInstance<Value>();
        valueData.name = "Item Ultrasonic Jammer Value";
        valueData.valueMin = 8750f;
        valueData.valueMax = 10000f;
        item.value = valueData;
        attributes.item = item;
        attributes.icon = null;
        attributes.hasIcon = false;
        var battery = obj.GetComponent<ItemBattery>() ?? obj.AddComponent<ItemBattery>();
        battery.batteryBars = Logic.JammerCharges.Capacity;
        // Jammer's UpdateIndicators writes the battery values directly, so the battery neither
        // drains nor accepts charge and shows no battery visuals.
        battery.autoDrain = false;
        battery.isUnchargable = true;
        battery.hasBatteryVisuals = false;
        battery.onlyShowWhenItemToggleIsOn = false;
        obj.AddComponent<Jammer>();
        if (REPOLib.Modules.Items.RegisterItem(attributes) == null)
        {
            throw new InvalidOperationException("Глушилка не зарегистрирована");
        }

        Item = item;
        Plugin.Log.LogInfo("Предмет зарегистрирован: Item Ultrasonic Jammer");
    }

    /// <summary>
    /// Extracts the triangles of submesh 1 whose centroid x falls in the band for this indicator:
    /// below -0.017 is 0, above 0.017 is 2, and anything between is 1. For example, a centroid at x
    /// 0.02 goes to indicator 2.
    /// </summary>
    private static Mesh IndicatorMesh(Mesh source, int indicator)
    {
        var vertices = source.vertices;
        var normals = source.normals;
        var uv = source.uv;
        var triangles = source.GetTriangles(1);
        var newVertices = new List<Vector3>();
        var newNormals = new List<Vector3>();
        var newUv = new List<Vector2>();
        var newTriangles = new List<int>();
        // Maps each old vertex index to its new index, so a vertex shared by several triangles is
        // copied only once.
        var map = new Dictionary<int, int>();
        for (var i = 0; i < triangles.Length; i += 3)
        {
            var x = (vertices[triangles[i]].x + vertices[triangles[i + 1]].x + vertices[triangles[i + 2]].x) / 3f;
            var group = x < -0.017f ? 0 : x > 0.017f ? 2 : 1;
            if (group != indicator)
            {
                continue;
            }

            for (var j = 0; j < 3; j++)
            {
                var old = triangles[i + j];
                if (!map.TryGetValue(old, out var next))
                {
                    next = newVertices.Count;
                    map.Add(old, next);
                    newVertices.Add(vertices[old]);
                    newNormals.Add(normals[old]);
                    newUv.Add(uv[old]);
                }

                newTriangles.Add(next);
            }
        }

        var result = new Mesh { name = $"Jammer Charge {indicator + 1}" };
        result.SetVertices(newVertices);
        result.SetNormals(newNormals);
        result.SetUVs(0, newUv);
        result.SetTriangles(newTriangles, 0);
        result.RecalculateBounds();
        return result;
    }

}
