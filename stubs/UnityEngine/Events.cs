// Stand-in for UnityEngine.Events: UnityEvent with runtime and persistent listeners.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
namespace UnityEngine.Events;

public delegate void UnityAction();
public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

[Serializable]
public abstract class UnityEventBase
{
    [Serializable]
    class PersistentCall
    {
        public Object target;
        public string methodName;
        public UnityEventCallState callState = UnityEventCallState.RuntimeOnly;
    }
    List<PersistentCall> m_PersistentCalls = new();
    [NonSerialized] internal List<Delegate> m_Calls = new();
    public int GetPersistentEventCount() => m_PersistentCalls.Count;
    public Object GetPersistentTarget(int index) => m_PersistentCalls[index].target;
    public string GetPersistentMethodName(int index) => m_PersistentCalls[index].methodName;
    public UnityEventCallState GetPersistentListenerState(int index) => m_PersistentCalls[index].callState;
    public void SetPersistentListenerState(int index, UnityEventCallState state) => m_PersistentCalls[index].callState = state;
    /// <summary>Stand-in-only: a listener set in the editor (serialized with the prefab), by target and method name.</summary>
    public void AddPersistentListener(Object target, string methodName) => m_PersistentCalls.Add(new PersistentCall { target = target, methodName = methodName });
    public void RemoveAllListeners() => m_Calls.Clear();
    /// <summary>Persistent listeners first, then runtime ones; a destroyed target throws as in Unity.</summary>
    protected void InvokeAll(object[] args)
    {
        try
        {
            foreach (var call in m_PersistentCalls.ToArray())
            {
                if (call.callState == UnityEventCallState.Off || ReferenceEquals(call.target, null) || string.IsNullOrEmpty(call.methodName)) continue;
                if (call.target == null) throw new NullReferenceException($"The persistent listener target of {call.methodName} was destroyed");
                MethodInfo method = null;
                // Methods are matched by name and parameter count only, ignoring parameter types,
                // unlike Unity, which binds the exact signature chosen in the editor.
                for (var t = call.target.GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == call.methodName && (m.GetParameters().Length == 0 || m.GetParameters().Length == args.Length));
                if (method == null) continue;
                method.Invoke(call.target, method.GetParameters().Length == 0 ? null : args);
            }
            foreach (var d in m_Calls.ToArray()) d.DynamicInvoke(args);
        }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }
}
[Serializable]
public class UnityEvent : UnityEventBase
{
    public void AddListener(UnityAction call) => m_Calls.Add(call);
    public void RemoveListener(UnityAction call) => m_Calls.Remove(call);
    public void Invoke() => InvokeAll(new object[0]);
}
