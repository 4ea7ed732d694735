/*
 * Runs a single-player weapon self-test once per generated level when ShellPoolSelfTest is on.
 * Update stops any earlier test and starts one of two coroutines. Outside a run level, the first
 * spawns the mod's shotgun, freezes it and fires it three times. In a run level, the second turns
 * on the player's godMode and waits up to 40 s for an active, spawned dealer. It then spawns the
 * vanilla shotgun, a laser gun and the mod's shotgun and fires each at the dealer Rounds times in
 * that order. Before each shot, Prepare refills the dealer's health and aims the frozen gun from 2
 * m at its centre.
 */
using System.Collections;
using System.Linq;
using BuckshotRoulette.Core;
using BuckshotRoulette.Dealer;
using BuckshotRoulette.Items;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using RepoItems = REPOLib.Modules.Items;

namespace BuckshotRoulette.Diagnostics;

/// <summary>
/// Самопроверка в одиночной игре: на каждом новом уровне спавнит оружие,
/// замораживает его и стреляет прямыми вызовами.
/// Вне уровня — только наш дробовик, три выстрела перед игроком.
/// На уровне игрок бессмертен; после появления дилера по нему по очереди стреляют
/// ванильный дробовик, лазер и наш дробовик с ножовкой, по <see cref="Rounds"/> раза.
/// </summary>
internal sealed class PoolSelfTest : MonoBehaviour
{
    /// <summary>
    /// Shots per weapon in the level test; each round fires vanilla, then laser, then the mod's
    /// shotgun.
    /// </summary>
    private const int Rounds = 3;

    /// <summary>
    /// Level instance the test last started for; a new generated level starts the test once more.
    /// </summary>
    private LevelGenerator? _ranFor;

    private void Update()
    {
        if (!Settings.ShellPoolSelfTest.Value || SemiFunc.IsMultiplayer())
            return;
        var level = LevelGenerator.Instance;
        if (level == null || !level.Generated || level == _ranFor)
            return;
        var player = PlayerAvatar.instance;
        // A player still at the world origin counts as not yet placed, so the test waits.
        if (player == null || player.transform.position == Vector3.zero)
            return;
        _ranFor = level;
        // Stops a test still running from the previous level, so two tests from this component
        // never fire at once.
        StopAllCoroutines();
        StartCoroutine(SemiFunc.RunIsLevel() ? InLevel(player) : OutOfLevel(player));
    }

    /// <summary>вне уровня: наш дробовик перед игроком, три выстрела</summary>
    private IEnumerator OutOfLevel(PlayerAvatar player)
    {
        // Waits 3 s before spawning and 2 s before freezing; this gun is fired from wherever it
        // settled and is not re-aimed.
        yield return new WaitForSeconds(3f);
        var ours = Spawn(Items.BuckshotShotgun.Item, player.transform.position + player.transform.forward * 1.5f + Vector3.up);
        if (ours == null)
            yield break;
        yield return new WaitForSeconds(2f);
        Freeze(ours);
        for (var i = 1; i <= 3; i++)
        {
            Plugin.Log.LogInfo($"PoolSelfTest: вне раунда, выстрел дробовиком дилера #{i}");
            // Shoot is called directly, with nobody holding the gun.
            ours.GetComponent<ItemGun>().Shoot();
            yield return new WaitForSeconds(1.5f);
        }
        Plugin.Log.LogInfo("PoolSelfTest: вне раунда — готово");
    }

    private IEnumerator InLevel(PlayerAvatar player)
    {
        player.playerHealth.godMode = true;
        EnemyDealer? dealer = null;
        var waited = 0f;
        // Polls every 0.5 s for at most 40 s (80 checks) for a dealer that is not Inactive and
        // whose EnemyParent reports Spawned.
        while (waited < 40f && dealer == null)
        {
            dealer = FindObjectsByType<EnemyDealer>(FindObjectsSortMode.None)
                .FirstOrDefault(d => d.CurrentState != EnemyDealer.State.Inactive && d.GetComponent<Enemy>().EnemyParent.Spawned);
            yield return new WaitForSeconds(0.5f);
            waited += 0.5f;
        }
        if (dealer == null)
        {
            Plugin.Log.LogError("PoolSelfTest: дилер не появился");
            yield break;
        }
        var enemy = dealer.GetComponent<Enemy>();

        var spot = player.transform.position + Vector3.up * 1.5f;
        // The vanilla shotgun is matched by exact item name, the laser by the first name starting
        // with "Item Gun" and containing "Laser"; a missing item is logged and its steps are
        // skipped.
        var vanilla = Spawn(FindItem(name => name == "Item Gun Shotgun"), spot);
        var laser = Spawn(FindItem(name => name.StartsWith("Item Gun") && name.Contains("Laser")), spot + Vector3.right);
        var ours = Spawn(Items.BuckshotShotgun.Item, spot - Vector3.right);
        yield return new WaitForSeconds(2f);

        for (var i = 1; i <= Rounds; i++)
        {
            if (vanilla != null)
            {
                Prepare(enemy, vanilla);
                Plugin.Log.LogInfo($"PoolSelfTest: ванильный дробовик, выстрел #{i}");
                vanilla.GetComponent<ItemGun>().ShootRPC(default);
                yield return new WaitForSeconds(1.5f);
            }

            if (laser != null)
            {
                Plugin.Log.LogInfo($"PoolSelfTest: лазер, луч #{i}");
                var semi = laser.GetComponent<ItemGunLaser>().semiLaser;
                // Keeps the laser on for about 1.2 s of frame time, calling Prepare every frame so
                // the aim follows the dealer's current centre.
                for (var t = 0f; t < 1.2f; t += Time.deltaTime)
                {
                    Prepare(enemy, laser);
                    var muzzle = laser.GetComponent<ItemGun>().gunMuzzle;
                    semi.LaserActive(muzzle.position, enemy.CenterTransform.position, true, 8f, 12f);
                    yield return null;
                }
                yield return new WaitForSeconds(1.5f);
            }

            if (ours != null)
            {
                Prepare(enemy, ours);
                // Arm is called on the mod's shotgun before every shot, so each shot is fired in
                // the hacksaw state.
                Items.SawedOff.On(ours).Arm();
                Plugin.Log.LogInfo($"PoolSelfTest: дробовик дилера с ножовкой, выстрел #{i}");
                ours.GetComponent<ItemGun>().Shoot();
                yield return new WaitForSeconds(1.5f);
            }
        }

        Plugin.Log.LogInfo("PoolSelfTest: на уровне — готово");
    }

    private static Item? FindItem(System.Func<string, bool> match)
    {
        // Returns the first non-null item whose name matches; with several matches, dictionary
        // order decides.
        var item = StatsManager.instance.itemDictionary.Values.FirstOrDefault(i => i != null && match(i.name));
        if (item == null)
            Plugin.Log.LogError("PoolSelfTest: предмет не найден в itemDictionary");
        return item;
    }

    private static GameObject? Spawn(Item? item, Vector3 position)
    {
        if (item == null)
            return null;
        var go = RepoItems.SpawnItem(item, position, Quaternion.identity);
        Plugin.Log.LogInfo($"PoolSelfTest: {item.name} -> {(go == null ? "НЕ СОЗДАН" : "создан")}");
        return go;
    }

    /// <summary>
    /// Makes the gun's rigidbody kinematic so it hangs where it was placed and can be posed through
    /// its transform.
    /// </summary>
    private static void Freeze(GameObject item)
        => item.GetComponent<PhysGrabObject>().rb.isKinematic = true;

    /// <summary>Делает цель почти неубиваемой, замораживает оружие и ставит его дулом
    /// в 2 м от центра врага, направив в центр</summary>
    private static void Prepare(Enemy enemy, GameObject item)
    {
        // Reset before every shot, so damage from earlier shots never builds up.
        enemy.Health.healthCurrent = 100000;
        Freeze(item);
        var gun = item.GetComponent<ItemGun>();
        var muzzle = gun.gunMuzzle;
        var target = enemy.CenterTransform.position;
        // Muzzle spot 2 m from the target, along the dealer's forward tilted up by 0.2 before
        // normalising: in front of the dealer and slightly above it.
        var muzzlePoint = target + (enemy.transform.forward + Vector3.up * 0.2f).normalized * 2f;
        var trans = gun.transform;
        // Rotation comes first, turning the muzzle's forward toward the target; the move then uses
        // the rotated muzzle position, so swapping the two steps would leave the muzzle off the
        // spot.
        trans.rotation = Quaternion.FromToRotation(muzzle.forward, target - muzzlePoint) * trans.rotation;
        trans.position += muzzlePoint - muzzle.position;
    }
}
