using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace BuckshotRoulette.Items;

/// <summary>
/// Hands the game's own time and rigidbody calls to AdrenalineTime's and AdrenalinePhysics'
/// owner-aware helpers, so a beneficiary of the adrenaline window keeps normal speed while the
/// world is slowed. Patched: Update, LateUpdate, FixedUpdate and the coroutines of the game's
/// MonoBehaviours, and their OnPhotonSerializeView with the network helpers.
/// </summary>
[HarmonyPatch]
internal static class AdrenalineRouting
{
    private const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    private static readonly string[] Ticks = { "Update", "LateUpdate", "FixedUpdate" };

    /// <summary>Time getters and their owner-aware replacements, which take the component last.</summary>
    private static readonly Dictionary<MethodInfo, MethodInfo> OwnedTime = new Dictionary<MethodInfo, MethodInfo>
    {
        [AccessTools.PropertyGetter(typeof(Time), nameof(Time.deltaTime))] = AccessTools.Method(typeof(AdrenalineTime), nameof(AdrenalineTime.Delta)),
        [AccessTools.PropertyGetter(typeof(Time), nameof(Time.smoothDeltaTime))] = AccessTools.Method(typeof(AdrenalineTime), nameof(AdrenalineTime.SmoothDelta)),
        [AccessTools.PropertyGetter(typeof(Time), nameof(Time.fixedDeltaTime))] = AccessTools.Method(typeof(AdrenalineTime), nameof(AdrenalineTime.FixedDelta)),
        [AccessTools.PropertyGetter(typeof(Time), nameof(Time.time))] = AccessTools.Method(typeof(AdrenalineTime), nameof(AdrenalineTime.ClockFloat)),
        [AccessTools.PropertyGetter(typeof(Time), nameof(Time.timeAsDouble))] = AccessTools.Method(typeof(AdrenalineTime), nameof(AdrenalineTime.ClockTime)),
    };

    private static readonly ConstructorInfo WaitForSecondsConstructor = AccessTools.Constructor(typeof(WaitForSeconds), new[] { typeof(float) });
    private static readonly MethodInfo Wait = AccessTools.Method(typeof(AdrenalineTime), nameof(AdrenalineTime.Wait));

    /// <summary>Rigidbody calls in ticks; each helper takes the body first, then the call's own arguments.</summary>
    private static readonly Dictionary<MethodInfo, MethodInfo> Bodies = BodyCalls(false);
    private static readonly Dictionary<MethodInfo, MethodInfo> NetworkBodies = BodyCalls(true);

    private static readonly Dictionary<MethodInfo, MethodInfo> NetworkTime = new Dictionary<MethodInfo, MethodInfo>
    {
        [AccessTools.PropertyGetter(typeof(Time), nameof(Time.time))] = AccessTools.Method(typeof(AdrenalinePhysics), nameof(AdrenalinePhysics.NetworkTime)),
        [AccessTools.PropertyGetter(typeof(Time), nameof(Time.deltaTime))] = AccessTools.Method(typeof(AdrenalinePhysics), nameof(AdrenalinePhysics.NetworkDelta)),
    };

    private static Dictionary<MethodInfo, MethodInfo> BodyCalls(bool network)
    {
        var map = new Dictionary<MethodInfo, MethodInfo>();
        void Property(string property, string getter, string setter)
        {
            var info = AccessTools.DeclaredProperty(typeof(Rigidbody), property);
            if (info == null) return;
            map[info.GetGetMethod()] = AccessTools.Method(typeof(AdrenalinePhysics), getter);
            map[info.GetSetMethod()] = AccessTools.Method(typeof(AdrenalinePhysics), setter);
        }

        Property("linearVelocity", network ? "NetworkLinearVelocity" : "GetLinearVelocity", network ? "SetNetworkLinearVelocity" : "SetLinearVelocity");
        Property("velocity", network ? "NetworkLinearVelocity" : "GetLinearVelocity", network ? "SetNetworkLinearVelocity" : "SetLinearVelocity");
        Property("angularVelocity", network ? "NetworkAngularVelocity" : "GetAngularVelocity", network ? "SetNetworkAngularVelocity" : "SetAngularVelocity");
        if (network) return map;
        // Force calls and point velocities keep their names; an overload without a helper of the
        // same shape is left alone.
        foreach (var method in typeof(Rigidbody).GetMethods(BindingFlags.Instance | BindingFlags.Public))
        {
            var parameters = new[] { typeof(Rigidbody) }.Concat(method.GetParameters().Select(p => p.ParameterType)).ToArray();
            var helper = AccessTools.DeclaredMethod(typeof(AdrenalinePhysics), method.Name, parameters);
            if (helper != null && helper.IsStatic && helper.ReturnType == method.ReturnType) map[method] = helper;
        }

        return map;
    }

    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var type in typeof(Enemy).Assembly.GetTypes())
        {
            if (!typeof(MonoBehaviour).IsAssignableFrom(type) || type.IsGenericTypeDefinition)
            {
                continue;
            }

            foreach (var name in Ticks.Append("OnPhotonSerializeView"))
            {
                foreach (var method in type.GetMethods(Declared).Where(m => m.Name == name))
                {
                    if (method.GetMethodBody() != null && Uses(method)) yield return method;
                }
            }

            // Coroutines compile to nested iterator classes whose MoveNext holds the body and whose
            // <>4__this field holds the component.
            foreach (var nested in type.GetNestedTypes(BindingFlags.NonPublic))
            {
                var moveNext = nested.GetMethod("MoveNext", Declared);
                if (!nested.IsGenericTypeDefinition && moveNext != null && OwnerField(nested) != null && typeof(System.Collections.IEnumerator).IsAssignableFrom(nested) && Uses(moveNext))
                {
                    yield return moveNext;
                }
            }
        }
    }

    private static FieldInfo OwnerField(Type iterator) => iterator.GetField("<>4__this", Declared);

    /// <summary>
    /// Only methods that make one of the routed calls are patched. The IL is scanned for call,
    /// callvirt and newobj tokens; a byte that only looks like one resolves to nothing of ours.
    /// </summary>
    private static bool Uses(MethodBase method)
    {
        var il = method.GetMethodBody().GetILAsByteArray();
        for (var i = 0; i + 4 < il.Length; i++)
        {
            if (il[i] != 0x28 && il[i] != 0x6F && il[i] != 0x73) continue;
            MethodBase called;
            try
            {
                called = method.Module.ResolveMethod(BitConverter.ToInt32(il, i + 1), method.DeclaringType.GetGenericArguments(), null);
            }
            catch (Exception)
            {
                continue;
            }

            if (called is MethodInfo info && (OwnedTime.ContainsKey(info) || Bodies.ContainsKey(info) || NetworkBodies.ContainsKey(info))
                || called is ConstructorInfo constructor && constructor == WaitForSecondsConstructor)
                return true;
        }

        return false;
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        var network = __originalMethod.Name == "OnPhotonSerializeView";
        var owner = __originalMethod.Name == "MoveNext" ? OwnerField(__originalMethod.DeclaringType) : null;
        foreach (var code in instructions)
        {
            if (code.operand is MethodInfo called)
            {
                if (network && (NetworkTime.TryGetValue(called, out var replacement) || NetworkBodies.TryGetValue(called, out replacement))
                    || !network && Bodies.TryGetValue(called, out replacement))
                {
                    code.opcode = OpCodes.Call;
                    code.operand = replacement;
                }
                else if (!network && OwnedTime.TryGetValue(called, out replacement))
                {
                    // The getter takes nothing, so the owner goes on the stack just before the call.
                    foreach (var load in LoadOwner(owner)) yield return load.MoveLabelsFrom(code);
                    code.opcode = OpCodes.Call;
                    code.operand = replacement;
                }
            }
            else if (!network && code.opcode == OpCodes.Newobj && code.operand is ConstructorInfo constructor && constructor == WaitForSecondsConstructor)
            {
                // The seconds are already on the stack; the owner follows them, taking the labels a
                // branch may jump to with the seconds computed (`new WaitForSeconds(a ? b : c)`).
                foreach (var load in LoadOwner(owner)) yield return load.MoveLabelsFrom(code);
                code.opcode = OpCodes.Call;
                code.operand = Wait;
            }

            yield return code;
        }
    }

    private static IEnumerable<CodeInstruction> LoadOwner(FieldInfo owner)
    {
        yield return new CodeInstruction(OpCodes.Ldarg_0);
        if (owner != null) yield return new CodeInstruction(OpCodes.Ldfld, owner);
    }
}
