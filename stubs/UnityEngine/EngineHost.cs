// Stand-in for Unity's player loop (EngineHost, stand-in-only), Time, coroutines and their yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine;

/// <summary>Stand-in-only: the host program's handle on the engine. Every clock is simulated: 60 frames per real second.</summary>
public static class EngineHost
{
    public static Action<string> Output = Console.WriteLine;
    internal static readonly List<GameObject> s_Roots = new();
    internal static bool s_Suspended;
    static readonly List<(Object obj, double at)> s_Pending = new();
    static readonly Dictionary<Type, int> s_Order = new();
    public static IEnumerable<GameObject> RootObjects => s_Roots.Where(g => !g.m_Destroyed).ToArray();
    public static void Advance(double realSeconds) { for (var i = (int)Math.Round(realSeconds * 60.0); i > 0; i--) Frame(); }
    public static void Frame()
    {
        Time.s_Frame++;
        Time.s_Unscaled = 1f / 60f;
        Time.s_Real += 1.0 / 60.0;
        Time.s_Delta = Time.s_Unscaled * Time.timeScale;
        Time.s_Time += Time.s_Delta;
        Time.s_Smooth = Time.s_Frame == 1 ? Time.s_Delta : Time.s_Smooth + (Time.s_Delta - Time.s_Smooth) * 0.2f;
        while (Time.fixedDeltaTime > 0f && Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time + 1e-9)
        {
            Time.s_FixedTime += Time.fixedDeltaTime;
            Time.s_FixedSteps++;
            Time.s_InFixed = true;
            try
            {
                RunStarts();
                Run("FixedUpdate");
                Physics.Step(Time.fixedDeltaTime);
                Coroutine.Resume(Coroutine.Phase.Fixed);
            }
            finally { Time.s_InFixed = false; }
        }
        RunStarts();
        foreach (var t in Live<IEngineTick>()) t.EngineTick(true);
        Run("Update");
        Coroutine.Resume(Coroutine.Phase.Update);
        foreach (var t in Live<IEngineTick>()) t.EngineTick(false);
        Run("LateUpdate");
        Coroutine.Resume(Coroutine.Phase.EndOfFrame);
        foreach (var p in s_Pending.ToArray())
            if (p.at <= Time.s_Time + 1e-9) { s_Pending.Remove(p); DestroyNow(p.obj); }
    }
    /// <summary>A scene change: every root not marked DontDestroyOnLoad is destroyed.</summary>
    public static void UnloadScene()
    {
        foreach (var go in s_Roots.ToArray()) if (!go.m_DontDestroy) DestroyNow(go);
        Time.s_LevelLoad = Time.s_Time;
    }
    internal static IEnumerable<GameObject> AllObjects(bool includeInactive)
    {
        var stack = new Stack<Transform>();
        foreach (var go in Enumerable.Reverse(s_Roots.ToArray())) stack.Push(go.transform);
        while (stack.Count > 0)
        {
            var t = stack.Pop();
            var go = t.m_GameObject;
            if (go.m_Destroyed || (!includeInactive && !go.m_ActiveSelf)) continue;
            yield return go;
            for (var i = t.m_Children.Count - 1; i >= 0; i--) stack.Push(t.m_Children[i]);
        }
    }
    /// <summary>Every component that is enabled on an active GameObject, in the order they became so.</summary>
    internal static readonly List<Component> s_Live = new();
    internal static List<T> Live<T>()
    {
        var list = new List<T>();
        foreach (var c in s_Live) if (c is T t) list.Add(t);
        return list;
    }
    static int Order(Type t)
    {
        if (!s_Order.TryGetValue(t, out var o))
            s_Order[t] = o = (t.GetCustomAttributes(typeof(DefaultExecutionOrder), true).FirstOrDefault() as DefaultExecutionOrder)?.order ?? 0;
        return o;
    }
    static IEnumerable<MonoBehaviour> Behaviours() => Live<MonoBehaviour>().OrderBy(b => Order(b.GetType()));
    static void RunStarts()
    {
        foreach (var b in Behaviours())
        {
            if (b.m_Started || !b.m_Live) continue;
            b.m_Started = true;
            if (Lifecycle.Call(b, "Start") is IEnumerator e && b.m_GameObject.activeInHierarchy) Coroutine.Start(b, e);
        }
    }
    static void Run(string method)
    {
        foreach (var b in Behaviours())
            if (b.m_Started && b.m_Live && !b.m_Destroyed && Lifecycle.Find(b.GetType(), method) != null) Lifecycle.Call(b, method);
    }
    internal static void Activation(GameObject go, bool on)
    {
        foreach (var c in go.m_Components.ToArray())
        {
            if (on && !go.activeInHierarchy) return;
            if (on) c.Activate(); else c.Deactivate();
        }
        foreach (var child in go.transform.m_Children.ToArray())
            if (child.m_GameObject.m_ActiveSelf && !child.m_Destroyed) Activation(child.m_GameObject, on);
    }
    internal static void Destroy(Object obj, float t)
    {
        if (!ReferenceEquals(obj, null) && !obj.m_Destroyed) s_Pending.Add((obj, Time.s_Time + t));
    }
    internal static void DestroyNow(Object o)
    {
        if (ReferenceEquals(o, null) || o.m_Destroyed) return;
        switch (o)
        {
            case GameObject go:
                if (go.activeInHierarchy) Activation(go, false);
                var all = Subtree(go).ToList();
                foreach (var g in all) foreach (var c in g.m_Components.ToArray()) c.OnDestroyed();
                foreach (var g in all) { g.m_Destroyed = true; foreach (var c in g.m_Components) c.m_Destroyed = true; }
                var parent = go.transform.m_Parent;
                if (!ReferenceEquals(parent, null)) parent.m_Children.Remove(go.transform);
                else s_Roots.Remove(go);
                break;
            case Transform t:
                Debug.LogError($"Can't destroy Transform component of '{t.name}'. If you want to destroy the game object, please call 'Destroy' on the game object instead. Destroying the transform component is not allowed.");
                break;
            case Component c:
                c.Deactivate();
                c.OnDestroyed();
                c.m_Destroyed = true;
                c.m_GameObject.m_Components.Remove(c);
                break;
            default:
                o.m_Destroyed = true;
                break;
        }
    }
    static IEnumerable<GameObject> Subtree(GameObject go) => new[] { go }.Concat(go.transform.m_Children.ToArray().SelectMany(c => Subtree(c.m_GameObject)));
}

/// <summary>Engine components that the frame loop ticks: before scripts' Update (navigation) and after it (audio, particles).</summary>
internal interface IEngineTick { void EngineTick(bool beforeUpdate); }

public static class Time
{
    internal static double s_Time, s_Real, s_FixedTime, s_LevelLoad;
    internal static float s_Delta, s_Unscaled, s_Smooth;
    internal static bool s_InFixed;
    internal static int s_Frame, s_FixedSteps;
    public static float deltaTime => s_InFixed ? fixedDeltaTime : s_Delta;
    public static float unscaledDeltaTime => s_InFixed ? fixedUnscaledDeltaTime : s_Unscaled;
    public static float smoothDeltaTime => s_Smooth;
    public static float fixedDeltaTime { get; set; } = 0.02f;
    public static float fixedUnscaledDeltaTime => timeScale > 0f ? fixedDeltaTime / timeScale : fixedDeltaTime;
    public static float time => (float)timeAsDouble;
    public static double timeAsDouble => s_InFixed ? s_FixedTime : s_Time;
    public static float fixedTime => (float)s_FixedTime;
    public static double fixedTimeAsDouble => s_FixedTime;
    public static float unscaledTime => (float)s_Real;
    public static double unscaledTimeAsDouble => s_Real;
    public static float realtimeSinceStartup => (float)s_Real;
    public static double realtimeSinceStartupAsDouble => s_Real;
    public static float timeSinceLevelLoad => (float)(s_Time - s_LevelLoad);
    public static float timeScale { get; set; } = 1f;
    /// <summary>
    /// Only stored in this stub: nothing reads it, unlike Unity, which caps deltaTime with it and
    /// limits the fixed steps run in one frame.
    /// </summary>
    public static float maximumDeltaTime { get; set; } = 0.3333333f;
    public static int frameCount => s_Frame;
    public static bool inFixedTimeStep => s_InFixed;
}

public class YieldInstruction { }

public sealed class WaitForSeconds : YieldInstruction
{
    internal float m_Seconds;
    public WaitForSeconds(float seconds) => m_Seconds = seconds;
}
public sealed class WaitForEndOfFrame : YieldInstruction { }
public sealed class WaitForFixedUpdate : YieldInstruction { }

public abstract class CustomYieldInstruction : IEnumerator
{
    public abstract bool keepWaiting { get; }
    public object Current => null;
    public bool MoveNext() => keepWaiting;
    public virtual void Reset() { }
}
public class WaitForSecondsRealtime : CustomYieldInstruction
{
    double m_Until = -1;
    public float waitTime { get; set; }
    public WaitForSecondsRealtime(float time) => waitTime = time;
    public override bool keepWaiting
    {
        get
        {
            if (m_Until < 0) m_Until = Time.realtimeSinceStartupAsDouble + waitTime;
            if (Time.realtimeSinceStartupAsDouble < m_Until) return true;
            m_Until = -1;
            return false;
        }
    }
}
public class AsyncOperation : YieldInstruction
{
    internal bool m_Done;
    public bool isDone => m_Done;
    /// <summary>
    /// Progress jumps from 0 to 1 in this stub, unlike Unity, which reports values in between, such
    /// as 0.9 for a scene held back from activation.
    /// </summary>
    public float progress => m_Done ? 1f : 0f;
#pragma warning disable CS0067
    /// <summary>
    /// A handler added after Complete is never called in this stub, unlike Unity, which calls it at
    /// once when the operation is already done.
    /// </summary>
    public event Action<AsyncOperation> completed;
#pragma warning restore CS0067
    internal void Complete() { m_Done = true; completed?.Invoke(this); }
}

public sealed class Coroutine : YieldInstruction
{
    internal enum Phase { Fixed, Update, EndOfFrame }
    static readonly List<Coroutine> s_All = new();
    internal MonoBehaviour m_Owner;
    internal IEnumerator m_Root;
    internal string m_Method;
    internal bool m_Done;
    readonly Stack<IEnumerator> m_Stack = new();
    object m_Wait;
    double m_Until;
    int m_Frame, m_FixedStep;
    internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
    {
        var c = new Coroutine { m_Owner = owner, m_Root = routine };
        c.m_Stack.Push(routine);
        owner.m_Coroutines.Add(c);
        s_All.Add(c);
        c.Step();
        return c;
    }
    internal void Stop()
    {
        m_Done = true;
        m_Owner.m_Coroutines.Remove(this);
        s_All.Remove(this);
    }
    internal static void Resume(Phase phase)
    {
        foreach (var c in s_All.ToArray())
            if (!c.m_Done && c.Ready(phase)) c.Step();
    }
    bool Ready(Phase phase) => m_Wait switch
    {
        WaitForFixedUpdate => phase == Phase.Fixed && Time.s_FixedSteps > m_FixedStep,
        WaitForEndOfFrame => phase == Phase.EndOfFrame,
        _ when phase != Phase.Update || Time.s_Frame <= m_Frame => false,
        WaitForSeconds => Time.s_Time >= m_Until - 1e-9,
        Coroutine other => other.m_Done,
        AsyncOperation op => op.isDone,
        _ => true,
    };
    void Step()
    {
        while (!m_Done)
        {
            if (m_Stack.Count == 0) { Stop(); return; }
            var top = m_Stack.Peek();
            bool moved;
            try { moved = top.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); Stop(); return; }
            if (m_Done) return;
            if (!moved) { m_Stack.Pop(); continue; }
            var current = top.Current;
            if (current is IEnumerator nested) { m_Stack.Push(nested); continue; }
            m_Wait = current;
            m_Frame = Time.s_Frame;
            m_FixedStep = Time.s_FixedSteps;
            if (current is WaitForSeconds w) m_Until = Time.s_Time + w.m_Seconds;
            return;
        }
    }
}
