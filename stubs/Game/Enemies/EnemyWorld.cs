// Stand-in-only glue of the enemy side: builds the game's enemy prefabs, the level points, spawning and `stun`.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Localization;

public static class EnemyWorld
{
    public static readonly List<LevelPoint> LevelPoints = new List<LevelPoint>();
    private static Transform _holder;

    public static IEnumerable<PlayerAvatar> Players() =>
        SemiFunc.PlayerGetList().Where(p => p != null && p.photonView != null);

    public static float NearestPlayerDistance(Vector3 position)
    {
        var best = float.MaxValue;
        foreach (var player in Players())
            if (!player.isDisabled && !player.deadSet) best = Mathf.Min(best, Vector3.Distance(player.transform.position, position));
        return best;
    }

    /// <summary>Whether something solid other than the enemy itself and the player lies between from and to.</summary>
    public static bool Obstructed(Vector3 from, Vector3 to, Enemy enemy, PlayerAvatar player)
    {
        var dir = to - from;
        foreach (var hit in Physics.RaycastAll(from, dir.normalized, dir.magnitude, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
        {
            var parent = hit.transform.GetComponentInParent<EnemyParent>();
            if (parent != null && enemy != null && parent == enemy.EnemyParent) continue;
            if (player != null && hit.transform.GetComponentInParent<PlayerAvatar>() == player) continue;
            return true;
        }
        return false;
    }

    public static void BuildPrefabs()
    {
        var directorObject = new GameObject("Enemy Director");
        Object.DontDestroyOnLoad(directorObject);
        var director = directorObject.AddComponent<EnemyDirector>();
        director.enemiesDifficulty1.Add(Register(BuildAnimal()));
        director.enemiesDifficulty2.Add(Register(BuildRobe()));
    }

    private static EnemySetup Register(GameObject prefab)
    {
        var path = "Enemies/" + prefab.name;
        Resources.Register(path, prefab);
        var setup = ScriptableObject.CreateInstance<EnemySetup>();
        setup.name = prefab.name;
        setup.spawnObjects.Add(new PrefabRef(prefab.name, path));
        return setup;
    }

    /// <summary>The shared frame: root EnemyParent, "Enable/Controller" with the generic parts and its agent,
    /// "Enable/Rigidbody" following the controller's "Follow" point, "Center" and "Vision Transform".</summary>
    private static Enemy Frame(string name, string russianName, float bodyHeight, float baseOffset, float speed, int health, Vector3 center, Vector3 eyes)
    {
        if (_holder == null)
        {
            _holder = new GameObject("Enemy Prefabs").transform;
            _holder.gameObject.SetActive(false);
            Object.DontDestroyOnLoad(_holder.gameObject);
        }
        var root = new GameObject(name);
        root.transform.SetParent(_holder, false);
        var parent = root.AddComponent<EnemyParent>();
        parent.enemyName = name.Replace("Enemy - ", "");
        parent.enemyNameLocalized = new LocalizedString("Enemies", parent.enemyName);
        (parent.enemyNameLocalized.values["en"], parent.enemyNameLocalized.values["ru"]) = (parent.enemyName, russianName);
        var enable = Child(root.transform, "Enable", Vector3.zero);
        parent.EnableObject = enable.gameObject;
        var controller = Child(enable, "Controller", Vector3.zero);
        var agent = controller.gameObject.AddComponent<NavMeshAgent>();
        (agent.speed, agent.acceleration, agent.baseOffset, agent.radius, agent.height) = (speed, 8f, baseOffset, 0.4f, 2f);
        var navigation = controller.gameObject.AddComponent<EnemyNavMeshAgent>();
        navigation.Agent = agent;
        var enemy = controller.gameObject.AddComponent<Enemy>();
        var follow = Child(controller, "Follow", new Vector3(0f, bodyHeight, 0f));
        var body = Child(enable, "Rigidbody", new Vector3(0f, bodyHeight, 0f));
        var rb = body.gameObject.AddComponent<Rigidbody>();
        var enemyRigidbody = body.gameObject.AddComponent<EnemyRigidbody>();
        (enemyRigidbody.enemy, enemyRigidbody.rb, enemyRigidbody.followTarget) = (enemy, rb, follow);
        enemyRigidbody.physGrabObject = body.gameObject.AddComponent<PhysGrabObject>();
        var vision = controller.gameObject.AddComponent<EnemyVision>();
        (vision.Enemy, vision.VisionTransform) = (enemy, Child(body, "Vision Transform", eyes));
        var hp = controller.gameObject.AddComponent<EnemyHealth>();
        (hp.enemy, hp.health, hp.healthCurrent) = (enemy, health, health);
        enemy.EnemyParent = parent;
        parent.Enemy = enemy;
        (enemy.Rigidbody, enemy.HasRigidbody, enemy.NavMeshAgent, enemy.Vision, enemy.HasVision, enemy.Health, enemy.HasHealth)
            = (enemyRigidbody, true, navigation, vision, true, hp, true);
        enemy.StateSpawn = controller.gameObject.AddComponent<EnemyStateSpawn>();
        enemy.StateStunned = controller.gameObject.AddComponent<EnemyStateStunned>();
        (enemy.StateStunned.enemy, enemy.HasStateStunned) = (enemy, true);
        enemy.PhotonView = controller.gameObject.AddComponent<PhotonView>();
        enemy.CenterTransform = Child(body, "Center", center);
        hp.meshParent = Child(body, "Mesh", new Vector3(0f, -bodyHeight - baseOffset, 0f));
        var layer = LayerMask.NameToLayer("Enemy");
        if (layer >= 0)
            foreach (var t in body.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
        return enemy;
    }

    private static Transform Child(Transform parent, string name, Vector3 localPosition)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = localPosition;
        return t;
    }

    private static CapsuleCollider Capsule(Transform body, string name, Vector3 position, float radius, float height, int direction)
    {
        var c = Child(body, name, position).gameObject.AddComponent<CapsuleCollider>();
        (c.radius, c.height, c.direction) = (radius, height, direction);
        if (body.gameObject.layer != 0) c.gameObject.layer = body.gameObject.layer;
        return c;
    }

    private static GameObject BuildAnimal()
    {
        var enemy = Frame("Enemy - Animal", "Зверь", 0.74f, 0.25f, 3f, 80, new Vector3(0f, -0.2f, 0f), new Vector3(0f, 0f, 0.5f));
        var body = enemy.Rigidbody.transform;
        Capsule(body, "Collider", new Vector3(0f, -0.2f, 0.35f), 0.3f, 0.6f, 1);
        Capsule(body, "Collider (1)", new Vector3(0f, -0.3f, 0f), 0.35f, 1.2f, 2);
        Capsule(body, "Collider (2)", new Vector3(0f, -0.3f, -0.4f), 0.25f, 0.5f, 1);
        var animal = enemy.gameObject.AddComponent<EnemyAnimal>();
        animal.enemy = enemy;
        var anim = Child(enemy.Health.meshParent, "Animal Anim", Vector3.zero).gameObject.AddComponent<EnemyAnimalAnim>();
        (anim.enemyAnimal, anim.animator) = (animal, anim.gameObject.AddComponent<Animator>());
        var root = enemy.EnemyParent.transform;
        Child(root, "Plane", Vector3.zero);
        Child(root, "Plane (1)", Vector3.zero);
        Child(root, "Particles", Vector3.zero).gameObject.AddComponent<ParticleSystem>();
        return root.gameObject;
    }

    /// <summary>The robe: a humanoid rig under "Mesh" whose Animator maps the arm and hand bones.</summary>
    private static GameObject BuildRobe()
    {
        var enemy = Frame("Enemy - Robe", "Балахон", 0.25f, 0f, 2f, 200, new Vector3(0f, 1.05f, 0f), new Vector3(0f, 1.35f, 0.15f));
        Capsule(enemy.Rigidbody.transform, "Collider", new Vector3(0f, 0.75f, 0f), 0.35f, 2f, 1);
        var controller = enemy.gameObject;
        var robe = controller.AddComponent<EnemyRobe>();
        robe.enemy = enemy;
        var investigate = controller.AddComponent<EnemyStateInvestigate>();
        (investigate.enemy, enemy.StateInvestigate, enemy.HasStateInvestigate) = (enemy, investigate, true);
        var trigger = controller.AddComponent<BoxCollider>();
        (trigger.isTrigger, trigger.center, trigger.size) = (true, new Vector3(0f, 1f, 0.6f), new Vector3(1.2f, 2f, 1.4f));
        var attack = controller.AddComponent<EnemyTriggerAttack>();
        attack.Enemy = enemy;
        var animator = enemy.Health.meshParent.gameObject.AddComponent<Animator>();
        var hips = Bone(animator, enemy.Health.meshParent, HumanBodyBones.Hips, "Hips", new Vector3(0f, 1f, 0f));
        var spine = Bone(animator, hips, HumanBodyBones.Spine, "Spine", new Vector3(0f, 0.15f, 0f));
        var chest = Bone(animator, spine, HumanBodyBones.Chest, "Chest", new Vector3(0f, 0.25f, 0f));
        Bone(animator, chest, HumanBodyBones.Head, "Head", new Vector3(0f, 0.4f, 0f));
        foreach (var (side, x) in new[] { ("Left", -1f), ("Right", 1f) })
        {
            var left = side == "Left";
            var upper = Bone(animator, chest, left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm, side + "UpperArm", new Vector3(0.2f * x, 0.2f, 0f));
            var lower = Bone(animator, upper, left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm, side + "LowerArm", new Vector3(0f, -0.28f, 0.05f));
            Bone(animator, lower, left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand, side + "Hand", new Vector3(0f, -0.25f, 0.1f));
        }
        return enemy.EnemyParent.gameObject;
    }

    private static Transform Bone(Animator animator, Transform parent, HumanBodyBones bone, string name, Vector3 localPosition)
    {
        var t = Child(parent, name, localPosition);
        animator.boneMap[bone] = t;
        return t;
    }

    /// <summary>Level points on a grid over the floor; those near the player's start are the truck's.</summary>
    public static void OnLevelLoaded()
    {
        LevelPoints.Clear();
        var root = new GameObject("Level Points").transform;
        var truck = PlayerAvatar.instance != null ? PlayerAvatar.instance.transform.position : Vector3.zero;
        // Level points here come from downward rays on a grid from -40 to 40 in steps of 8, so at
        // most 11 × 11 = 121 points, and a point counts as the truck's when it lies within 6 units
        // of the player. The game instead takes its level points, and their truck flag, from the
        // rooms its level generator builds.
        for (var x = -40; x <= 40; x += 8)
            for (var z = -40; z <= 40; z += 8)
            {
                if (!Physics.Raycast(new Vector3(x, 5f, z), Vector3.down, out var hit, 10f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore)) continue;
                var point = Child(root, "Level Point", hit.point).gameObject.AddComponent<LevelPoint>();
                point.Truck = Vector3.Distance(hit.point, truck) < 6f;
                point.inStartRoom = point.Truck;
                LevelPoints.Add(point);
            }
        var director = EnemyDirector.instance;
        if (director == null) return;
        director.enemiesSpawned.RemoveAll(e => e == null);
        director.spawnIdlePauseTimer = 3f;
    }

    /// <summary>Instantiates each of the setup's prefabs and spawns it now, or leaves it despawned to come in later.</summary>
    public static List<EnemyParent> Spawn(EnemySetup setup, Vector3 position, Quaternion rotation, bool spawnDespawned)
    {
        var spawned = new List<EnemyParent>();
        foreach (var prefabRef in setup.spawnObjects)
        {
            var instance = Object.Instantiate(prefabRef.Prefab, position, rotation);
            var parent = instance.GetComponent<EnemyParent>();
            if (parent == null) continue;
            parent.setup = setup;
            if (spawnDespawned)
            {
                parent.EnableObject.SetActive(false);
                parent.DespawnedTimer = Random.Range(5f, 15f);
            }
            else parent.Spawn();
            spawned.Add(parent);
        }
        return spawned;
    }

    /// <summary>`stun &lt;enemy&gt; &lt;seconds&gt;`.</summary>
    public static bool Run(string verb, string[] args)
    {
        if (verb != "stun") return false;
        if (args.Length != 2 || !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
            throw new System.ArgumentException("usage: stun <enemy> <seconds>");
        var target = HostGame.Find(args[0]);
        var enemy = target == null ? null : target.GetComponentInChildren<Enemy>(true) ?? target.GetComponentInParent<Enemy>()
            ?? target.GetComponentInParent<EnemyParent>()?.Enemy;
        // An enemy may also be named as the game names it ("Dealer").
        enemy ??= EnemyDirector.instance?.enemiesSpawned.FirstOrDefault(p => p != null
            && string.Equals(p.enemyName, args[0], System.StringComparison.OrdinalIgnoreCase))?.Enemy;
        if (enemy == null || !enemy.HasStateStunned) throw new System.ArgumentException(args[0] + " is not an enemy");
        enemy.StateStunned.Set(seconds);
        EngineHost.Output($"[host] stun {enemy.EnemyParent.name} for {seconds.ToString(CultureInfo.InvariantCulture)} s: {(enemy.IsStunned() ? "stunned" : "not stunned")}");
        return true;
    }
}
