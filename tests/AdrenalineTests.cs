/*
 * Tests the adrenaline item at two levels: one scripted game run through HostRun checks the slowed
 * time scale, the user's unslowed walking and recoil, the countdown and the reset after hurt 100
 * or a level load, while the other tests drive AdrenalinePhysics and AdrenalineRouting directly.
 * OpenWindow recreates an open window by writing AdrenalineTime's private fields through
 * reflection, so no item has to be used. AdrenalinePhysics is called statically and keeps
 * registered bodies between calls, so each unit test ends with RestoreAll in Dispose before its
 * objects are destroyed. The routing test patches a local Probe with Harmony to see that rigidbody
 * access and waits are redirected.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using BuckshotRoulette.Items;
using BuckshotRoulette.Logic;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BuckshotRoulette.Tests;

/// <summary>J17: adrenaline slows the world to a tenth around its user for 10 real seconds.</summary>
public class AdrenalineTests
{
    [Fact]
    public void AdrenalineSlowsTheWorldButNotItsUser()
    {
        var output = HostRun.Script("""
            load level
            spawn Robe 0 0 20
            spawn "Item Gun Shotgun" -1 1 1
            spawn "Item Adrenaline" 0 1 1
            spawn "Item Adrenaline" 1 1 1
            spawn "Item Adrenaline" 2 1 1
            wait 5
            grab "Item Gun Shotgun"
            press use
            drop
            grab "Item Adrenaline"
            press interact
            show time
            show Controller
            walk 1 0 1
            show Controller
            grab "Item Adrenaline"
            press interact
            grab "Item Gun Shotgun"
            wait 0.5
            show held
            wait 9
            show time
            show "Item Gun Shotgun"
            grab "Item Adrenaline"
            press interact
            hurt 100
            show time
            load level
            grab "Item Adrenaline"
            press interact
            load level
            show time
            """, null, "--seed", "1");
        // Each "show time" line yields timeScale and fixedDeltaTime; four are expected, one per
        // "show time" in the script, in order.
        var times = Regex.Matches(output, @"time: timeScale (\S+), fixedDeltaTime (\S+),").Select(m => m.Groups[1].Value + " " + m.Groups[2].Value);
        // Only the first reading is slowed, 1 × 0.1 = 0.1 and 0.02 × 0.1 = 0.002; the readings
        // after the nine-second wait, after hurt 100 and after the second level load are back to
        // normal.
        Assert.Equal(new[] { "0.1 0.002", "1 0.02", "1 0.02", "1 0.02" }, times);
        // The player walks 2.5 m in one real second, as without adrenaline; the roaming robe a tenth of its 2 m/s.
        Assert.Contains("walked to (2.50, 0.05, -1.50)", output);
        // Two Controller snapshots bracket the walk; only x and z are kept, so height changes
        // don't count.
        var robe = Regex.Matches(output, @"Controller: active, position \(([-\d.]+), [-\d.]+, ([-\d.]+)\)")
            .Select(m => new Vector2(Num(m.Groups[1].Value), Num(m.Groups[2].Value))).ToList();
        // At 2 m/s slowed to a tenth, one real second moves the robe about 0.2 m; the range leaves
        // a margin around that.
        Assert.InRange(Vector2.Distance(robe[0], robe[1]), 0.1f, 0.25f);
        // The held gun's recoil keeps its real speed (ten times the game's units) and gets them back at the end.
        var velocities = Regex.Matches(output, @"Rigidbody: .*? linearVelocity=\(([^)]*)\)").Select(m => m.Groups[1].Value);
        // The same recoil reads −20 while held (−2 × 10) and −2 once the window ends and its
        // scaling is undone.
        Assert.Equal(new[] { "0.00, 0.00, -20.00", "0.00, 0.00, -2.00" }, velocities);
        // Used during the first window the second item changed nothing (the countdown never rises); later it and the third each opened one.
        Assert.Equal(3, Regex.Matches(output, "Адреналин: Player ускорен на 10 с").Count);
        // Countdown readings in seconds with one decimal, in output order.
        var countdown = Regex.Matches(output, @"Adrenaline · (\d+\.\d)s").Select(m => Num(m.Groups[1].Value)).ToList();
        // Keeps the readings up to and including the first 0.0, the end of the first window; with
        // no 0.0 IndexOf gives −1, the list is empty and first[0] throws.
        var first = countdown.Take(countdown.IndexOf(0f) + 1).ToList();
        Assert.Equal(10f, first[0]);
        // Non-increasing: a use during the window must not push the countdown back up.
        Assert.Equal(first.OrderByDescending(x => x), first);
        // Only the text after the last level load is searched.
        Assert.DoesNotContain("in the truck: Item Adrenaline", output.Substring(output.LastIndexOf("> load level", StringComparison.Ordinal)));
    }

    [Fact]
    public void HeldBodiesAreScaledToRealTimeAndTheWorldIsLeftAlone()
    {
        // The window must be open before bodies are made and the helpers called; the using ends it
        // with RestoreAll.
        using var window = new OpenWindow();
        var held = window.Body(true);
        var loose = window.Body(false);
        (held.linearVelocity, held.angularVelocity, held.linearDamping) = (new Vector3(0f, 0f, -2f), Vector3.right, 1f);
        loose.linearVelocity = new Vector3(0f, 0f, -2f);
        // This raw force of 1 goes in before the body is known and is scaled together with
        // everything else when Factor first meets the body.
        held.AddForce(Vector3.up);
        // Factor's first call on the held body registers it and rescales it in place, so the next
        // assertion reads values this call changed; the loose body gets 1 and is left untouched.
        Assert.Equal((10f, 1f), (AdrenalinePhysics.Factor(held), AdrenalinePhysics.Factor(loose)));
        // Velocities ×10 (−2 → −20, 1 → 10); the accumulated force ×100, ten for the larger units
        // and ten because one real second spans a tenth of a simulated one.
        Assert.Equal((new Vector3(0f, 0f, -20f), new Vector3(10f, 0f, 0f), new Vector3(0f, 100f, 0f)), (held.linearVelocity, held.angularVelocity, held.GetAccumulatedForce()));
        Assert.Equal(new Vector3(0f, 0f, -2f), loose.linearVelocity);

        // Game code reads and writes real-time units; its forces act per real second.
        Assert.Equal(new Vector3(0f, 0f, -2f), AdrenalinePhysics.GetLinearVelocity(held));
        // (1,0,0) in real units is stored as (10,0,0); the forward force is added ×100 to the held
        // body, and unscaled to the loose one.
        AdrenalinePhysics.SetLinearVelocity(held, Vector3.right);
        AdrenalinePhysics.AddForce(held, Vector3.forward);
        AdrenalinePhysics.AddForce(loose, Vector3.forward);
        Assert.Equal((new Vector3(10f, 0f, 0f), new Vector3(0f, 100f, 100f)), (held.linearVelocity, held.GetAccumulatedForce()));
        Assert.Equal(Vector3.forward, loose.GetAccumulatedForce());

        // Before each step the damping and spin limit scale by 10 and gravity by 100 (99 g more).
        AdrenalinePhysics.BeforeSimulation();
        Parameters(held, 10f, 0.5f, 70f);
        // Expected y is the earlier 100 up minus 9.81 × 99 × mass, to two decimals; the simulation
        // already applies 1 g, so 99 g more makes 100 g.
        Assert.Equal(100f - 9.81f * 99f * held.mass, held.GetAccumulatedForce().y, 2);
        // The loose body's damping stays 0.
        Assert.Equal(0f, loose.linearDamping);
    }

    [Fact]
    public void RestoringKeepsWhatGameCodeChangedAndUndoesTheScaling()
    {
        using var window = new OpenWindow();
        var held = window.Body(true);
        (held.linearVelocity, held.linearDamping, held.angularDamping, held.useGravity) = (new Vector3(0f, 0f, -2f), 1f, 0.05f, false);
        // The force goes in as 100 up; RestoreAll must later give back exactly 1 up.
        AdrenalinePhysics.AddForce(held, Vector3.up);
        AdrenalinePhysics.BeforeSimulation();
        // Game code writes damping while the scaled step values are in place.
        held.linearDamping = 3f;
        // The written 3 is kept rather than divided back to 0.3, while angular damping and the
        // spin limit return to 0.05 and 7.
        AdrenalinePhysics.RestoreStepParameters();
        Parameters(held, 3f, 0.05f, 7f);

        AdrenalinePhysics.BeforeSimulation();
        // RestoreAll undoes both the step parameters and the velocity and force scaling.
        AdrenalinePhysics.RestoreAll();
        Parameters(held, 3f, 0.05f, 7f);
        Assert.True(held.linearVelocity == new Vector3(0f, 0f, -2f) && held.GetAccumulatedForce() == Vector3.up);
        // Forgotten: once the window is over the body is not scaled again.
        window.Close();
        Assert.Equal(1f, AdrenalinePhysics.Factor(held));
        Assert.Equal(new Vector3(0f, 0f, -2f), held.linearVelocity);
    }

    [Fact]
    public void RoutingHandsTicksAndCoroutinesToTheHelpers()
    {
        // The same routing transpiler goes on a plain method and on the iterator's MoveNext, which
        // is where Pause's body runs.
        var transpiler = new HarmonyMethod(AccessTools.Method(typeof(AdrenalineRouting), "Transpiler"));
        var harmony = new Harmony("tests.adrenaline.routing");
        harmony.Patch(AccessTools.Method(typeof(Probe), nameof(Probe.Tick)), transpiler: transpiler);
        harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(Probe), nameof(Probe.Pause))), transpiler: transpiler);
        using var window = new OpenWindow();
        // The probe sits on a held body, so its rigidbody gets factor 10.
        var probe = window.Body(true).gameObject.AddComponent<Probe>();
        probe.body = probe.GetComponent<Rigidbody>();
        probe.body.linearVelocity = new Vector3(0f, 0f, -2f);
        // Registers the body first, so its stored velocity is −20 before Tick reads it.
        AdrenalinePhysics.Factor(probe.body);
        // The routed read gives −2, plus 1 up, written back in real units: Tick sees (0,1,−2)
        // while the body stores (0,10,−20).
        Assert.Equal(new Vector3(0f, 1f, -2f), probe.Tick());
        Assert.Equal(new Vector3(0f, 10f, -20f), probe.body.linearVelocity);
        // Both wait lengths must come back as a CustomYieldInstruction, since the WaitForSeconds
        // is built inside the patched MoveNext.
        foreach (var longer in new[] { false, true })
        {
            probe.longer = longer;
            var pause = probe.Pause();
            Assert.True(pause.MoveNext());
            Assert.IsAssignableFrom<CustomYieldInstruction>(pause.Current);
        }
    }

    /// <summary>
    /// Game-style code for the routing test: a velocity read-modify-write and a timed wait.
    /// </summary>
    public sealed class Probe : MonoBehaviour
    {
        public Rigidbody body;
        public bool longer;

        public Vector3 Tick()
        {
            body.velocity += Vector3.up;
            return body.velocity;
        }

        public IEnumerator Pause()
        {
            yield return new WaitForSeconds(longer ? 2f : 1f);
        }
    }

    /// <summary>The state TryActivate leaves: player 1's window open and the world slowed; a player to hold bodies.</summary>
    sealed class OpenWindow : IDisposable
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so the AdrenalineTime and the player
        /// exist when the window is opened.
        /// </summary>
        readonly AdrenalineTime _time = new GameObject("Adrenaline").AddComponent<AdrenalineTime>();
        readonly GameObject _player = new("Player", typeof(PlayerAvatar));
        readonly List<GameObject> _objects = new();

        public OpenWindow()
        {
            ((AdrenalineWindow)Private("_window").GetValue(_time)).TryStart(1, Time.realtimeSinceStartupAsDouble);
            Private("_worldActive").SetValue(_time, true);
        }

        /// <summary>A body under the player (theirs, at normal speed) or loose in the world.</summary>
        public Rigidbody Body(bool held)
        {
            var go = new GameObject("Body", typeof(Rigidbody));
            // Parenting under the player is what makes a body held; null keeps it a scene root.
            go.transform.SetParent(held ? _player.transform : null);
            _objects.Add(go);
            return go.GetComponent<Rigidbody>();
        }

        public void Close() => Private("_worldActive").SetValue(_time, false);

        /// <summary>
        /// GetField gives null for a name it can't find, so a wrong name shows up as a
        /// NullReferenceException at the call site.
        /// </summary>
        static FieldInfo Private(string name) => typeof(AdrenalineTime).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!;

        /// <summary>
        /// RestoreAll runs first, so the bodies get their unscaled values back and
        /// AdrenalinePhysics keeps no state into the next test; only then are the bodies, the
        /// player and the AdrenalineTime object destroyed.
        /// </summary>
        public void Dispose()
        {
            AdrenalinePhysics.RestoreAll();
            foreach (var go in _objects.Append(_player).Append(_time.gameObject))
            {
                Object.DestroyImmediate(go);
            }
        }
    }

    /// <summary>
    /// Compares to four decimal places, which absorbs float rounding from scaling by 10 and back.
    /// </summary>
    static void Parameters(Rigidbody body, float damping, float angularDamping, float maxAngular)
    {
        Assert.Equal(damping, body.linearDamping, 4);
        Assert.Equal(angularDamping, body.angularDamping, 4);
        Assert.Equal(maxAngular, body.maxAngularVelocity, 4);
    }

    /// <summary>
    /// Invariant culture because the output writes '.' for decimals whatever the machine's locale.
    /// </summary>
    static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);
}
