/*
 * Builds and registers the Dealer enemy once. RegisterAll loads the Animal template, clones it
 * into an inactive holder that survives scene loads, and optionally logs the template's layout. It
 * then calls Strip, which removes the template's own visuals, and Assemble, which attaches the
 * model. Assemble shifts the mesh, eyes, center and colliders down by one ground offset and adds
 * DealerPhysics and EnemyDealer. Last, RegisterAll wraps the clone in an EnemySetup and an
 * EnemyContent, fills the content's private fields by reflection, and hands it to REPOLib. If the
 * template is missing, nothing is registered and Setup stays null.
 */
using System.Collections.Generic;
using BuckshotRoulette.Core;
using HarmonyLib;
using REPOLib.Objects.Sdk;
using UnityEngine;

namespace BuckshotRoulette.Dealer;

// Сборка врага: копия шаблона Animal, поверх неё наша модель, коллайдеры
// и EnemyDealer.
//
// Из шаблона берём всё состояние логики (Vision, Follow, Rigidbody, HP,
// звуки), затем заменяем визуал и вешаем EnemyDealer.
internal static class DealerFactory
{
    private const string TemplatePath = "Enemies/Enemy - Animal";
    private const string ModelName = "dealer";
    private const float RigidbodyHeight = 0.74f;

    /// <summary>
    /// Assigned only after the template loads. If the template is missing, Setup stays null even
    /// though its type does not say so.
    /// </summary>
    public static EnemySetup Setup { get; private set; } = null!;

    public static void RegisterAll()
    {
        var template = Resources.Load<GameObject>(TemplatePath);
        if (template == null)
        {
            Plugin.Log.LogError($"Шаблон врага не найден: {TemplatePath}");
            return;
        }

        // Копия шаблона хранится в неактивном держателе, который переживает
        // смену сцен.
        var holder = new GameObject("BuckshotRoulette Enemy Prefabs");
        // The holder is made inactive before Instantiate, so the clone is inactive in the
        // hierarchy. Its components, including ones added to it later, do not run Awake or Start
        // while it is stored as a prefab.
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);

        var root = Object.Instantiate(template, holder.transform);
        root.name = "Enemy - Dealer";

        if (Settings.DiagnosticsEnabled.Value)
            Plugin.Log.LogInfo(DescribeTemplate(root));

        // DisableDeadEvents runs after both Strip and Assemble, so it sees the final hierarchy.
        Strip(root);
        Assemble(root);

        Plugin.Log.LogInfo(
            $"Дилер: отключено вызовов удалённых целей: {PrefabUtil.DisableDeadEvents(root)}");

        Setup = ScriptableObject.CreateInstance<EnemySetup>();
        Setup.name = "Enemy - Dealer";
        Setup.status = EnemySetup.Status.Enabled;
        Setup.levelsCompletedCondition = false;
        Setup.spawnObjects = new List<PrefabRef>();

        var content = ScriptableObject.CreateInstance<EnemyContent>();
        // These EnemyContent fields are private and are written by name through reflection, so
        // renaming them breaks this at runtime, not at compile time.
        AccessTools.Field(typeof(EnemyContent), "_setup").SetValue(content, Setup);
        AccessTools.Field(typeof(EnemyContent), "_spawnObjects")
            .SetValue(content, new List<GameObject> { root });
        REPOLib.Modules.Enemies.RegisterEnemy(content);

        Plugin.Log.LogInfo("Враг зарегистрирован: Enemy - Dealer");
    }

    // Снять с шаблона его визуал и декоративные объекты.
    private static void Strip(GameObject root)
    {
        // DestroyImmediate is used because Destroy is deferred to the end of the frame. Objects
        // removed with Destroy would still be in the hierarchy when Assemble runs in this same
        // call.
        Object.DestroyImmediate(root.GetComponentInChildren<EnemyAnimal>(true));
        foreach (var anim in root.GetComponentsInChildren<EnemyAnimalAnim>(true))
            Object.DestroyImmediate(anim.gameObject);
        foreach (var name in new[] { "Plane", "Plane (1)", "Particles" })
        {
            var child = root.transform.Find(name);
            // Names that are not found are skipped.
            if (child != null) Object.DestroyImmediate(child.gameObject);
        }
    }

    private static EnemyDealer Assemble(GameObject root)
    {
        // Assemble relies on these three paths existing in the template.
        var controller = root.transform.Find("Enable/Controller");
        var rigidbodyT = root.transform.Find("Enable/Rigidbody");
        var meshT = root.transform.Find("Enable/Rigidbody/Mesh");

        // Ступни на полу: агент навмеша держит контроллер на baseOffset над
        // полом, Rigidbody поднят ещё на RigidbodyHeight.
        var groundOffset = new Vector3(0f,
            -root.GetComponentInChildren<UnityEngine.AI.NavMeshAgent>(true).baseOffset - RigidbodyHeight, 0f);
        meshT.localPosition = groundOffset;
        meshT.localRotation = Quaternion.identity;
        meshT.localScale = Vector3.one;

        var parts = ModelLoader.LoadParts(ModelName);
        var visual = DealerVisual.Create(meshT, parts);
        visual.gameObject.AddComponent<DealerMusic>();

        var enemy = controller.GetComponent<Enemy>();

        // Точка, на которую смотрит камера игрока при убийстве: глаза модели.
        var look = new GameObject("Kill Look At").transform;
        look.SetParent(visual.transform, false);
        // The model's eyes marker is used when present. Otherwise a fixed default point is used.
        look.localPosition = parts.Markers.TryGetValue("eyes", out var eyes)
            ? eyes : new Vector3(0f, 1.8f, 0.3f);
        enemy.KillLookAtTransform = look;

        // Зрение врага смотрит из той же точки глаз.
        controller.GetComponent<EnemyVision>().VisionTransform.localPosition
            = look.localPosition + groundOffset;

        // The enemy center is moved only when the model has a center marker.
        if (parts.Markers.TryGetValue("center", out var center))
            enemy.CenterTransform.localPosition = center + groundOffset;

        var enemyRigidbody = rigidbodyT.GetComponent<EnemyRigidbody>();
        enemyRigidbody.gravity = false;

        FitColliders(rigidbodyT, groundOffset);

        // Голова из обмера, поверх сдвига на пол.
        var physics = rigidbodyT.gameObject.AddComponent<DealerPhysics>();
        (physics.HeadCenter, physics.HeadRadius) = HeadCollider;
        physics.HeadCenter += groundOffset;

        var health = controller.GetComponent<EnemyHealth>();
        health.health = 100;
        health.meshParent = meshT;

        var parent = root.GetComponent<EnemyParent>();
        parent.enemyName = "Dealer";
        parent.enemyNameLocalized = null;

        return controller.gameObject.AddComponent<EnemyDealer>();
    }

    /// <summary>
    /// Shared by FitColliders, for the head capsule, and by DealerPhysics.
    /// </summary>
    private static readonly (Vector3 Center, float Radius)
        HeadCollider = (new Vector3(0f, 1.6f, 0.03f), 0.37f);

    private static void FitColliders(Transform rigidbody, Vector3 groundOffset)
    {
        // Capsules are paired with spec rows by index in hierarchy order. Extra capsules are left
        // untouched, and extra spec rows are unused.
        var caps = rigidbody.GetComponentsInChildren<CapsuleCollider>(true);
        var spec = new (Vector3 center, float radius, float height, int direction)[]
        {
            (HeadCollider.Center, HeadCollider.Radius, HeadCollider.Radius * 2f, 1), // голова
            (new Vector3(0f, 1.1f, 0.45f), 0.16f, 1.1f, 2),
            (new Vector3(0f, 1.32f, 0.12f), 0.2f, 0.4f, 1),
        };

        for (var i = 0; i < caps.Length && i < spec.Length; i++)
        {
            var t = caps[i].transform;
            (t.localScale, t.localRotation) = (Vector3.one, Quaternion.identity);
            t.localPosition = spec[i].center + groundOffset;
            (caps[i].center, caps[i].direction) = (Vector3.zero, spec[i].direction);
            (caps[i].radius, caps[i].height) = (spec[i].radius, spec[i].height);
        }
    }

    /// <summary>
    /// Called only when diagnostics are on. It lists capsule and box colliders, a few key
    /// transforms, and the NavMeshAgent settings.
    /// </summary>
    private static string DescribeTemplate(GameObject root)
    {
        var sb = new System.Text.StringBuilder("\n===== BuckshotRoulette: шаблон Animal =====\n");
        foreach (var t in root.GetComponentsInChildren<Transform>(true))
        {
            var c = t.GetComponent<CapsuleCollider>();
            if (c != null)
                sb.AppendLine($"  Capsule {t.name} local={t.localPosition} scale={t.localScale} " +
                              $"center={c.center} r={c.radius} h={c.height} dir={c.direction} trigger={c.isTrigger}");
            var b = t.GetComponent<BoxCollider>();
            if (b != null)
                sb.AppendLine($"  Box {t.name} local={t.localPosition} center={b.center} size={b.size} trigger={b.isTrigger}");
        }
        foreach (var p in new[] { "Enable", "Enable/Controller", "Enable/Controller/Follow",
                                  "Enable/Rigidbody", "Enable/Rigidbody/Mesh",
                                  "Enable/Rigidbody/Vision Transform", "Enable/Rigidbody/Center" })
        {
            var t = root.transform.Find(p);
            // Paths that are missing are skipped.
            if (t != null)
                sb.AppendLine($"  {p}: local={t.localPosition} euler={t.localEulerAngles} scale={t.localScale}");
        }
        var agent = root.GetComponentInChildren<UnityEngine.AI.NavMeshAgent>(true);
        if (agent != null)
            sb.AppendLine($"  NavMeshAgent: r={agent.radius} h={agent.height} baseOffset={agent.baseOffset} speed={agent.speed} accel={agent.acceleration}");
        return sb.ToString();
    }
}
