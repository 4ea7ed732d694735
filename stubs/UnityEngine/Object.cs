// Stand-in for UnityEngine's Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject, Resources and Debug.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace UnityEngine;

public enum FindObjectsSortMode { None, InstanceID }
public enum FindObjectsInactive { Exclude, Include }
public enum Space { World, Self }

public class Object
{
    static int s_NextId;
    [NonSerialized] internal int m_InstanceID = ++s_NextId;
    [NonSerialized] internal bool m_Destroyed;
    [NonSerialized] string m_Name = "";
    public string name
    {
        get => this is Component c && !ReferenceEquals(c.m_GameObject, null) ? c.m_GameObject.m_Name : m_Name;
        set { if (this is Component c && !ReferenceEquals(c.m_GameObject, null)) c.m_GameObject.m_Name = value ?? ""; else m_Name = value ?? ""; }
    }
    public int GetInstanceID() => m_InstanceID;
    public override int GetHashCode() => m_InstanceID;
    public override bool Equals(object other) => (other == null || other is Object) && this == (Object)other;
    public override string ToString() => $"{name} ({GetType().FullName})";
    public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.m_Destroyed;
    public static bool operator ==(Object a, Object b)
    {
        bool an = ReferenceEquals(a, null), bn = ReferenceEquals(b, null);
        if (an && bn) return true;
        if (bn) return a.m_Destroyed;
        if (an) return b.m_Destroyed;
        return ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    /// <summary>Copy of an asset that is not a GameObject or Component (meshes, materials, clips...).</summary>
    internal virtual Object CloneAsset()
    {
        var copy = (Object)MemberwiseClone();
        copy.m_InstanceID = ++s_NextId;
        Cloner.CopyFields(this, copy, new Dictionary<Object, Object> { [this] = copy });
        return copy;
    }

    public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, false, null, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, false, null, null);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Instantiate(original, parent, worldPositionStays, null, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Instantiate(original, null, false, position, rotation);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, false, position, rotation);
    public static void Destroy(Object obj) => EngineHost.Destroy(obj, 0f);
    public static void Destroy(Object obj, float t) => EngineHost.Destroy(obj, t);
    public static void DestroyImmediate(Object obj) => EngineHost.DestroyNow(obj);
    /// <summary>
    /// Only sets a flag on whatever GameObject it reaches, child or root; Unity applies
    /// DontDestroyOnLoad only to root GameObjects and warns when given anything else.
    /// </summary>
    public static void DontDestroyOnLoad(Object target)
    {
        var go = target as GameObject ?? (target as Component)?.gameObject;
        if (go != null) go.m_DontDestroy = true;
    }
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
    public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
        => FindObjectsByType(typeof(T), inactive, sortMode).Cast<T>().ToArray();
    static Object[] FindObjectsByType(Type type, FindObjectsInactive inactive, FindObjectsSortMode sortMode)
    {
        var found = new List<Object>();
        foreach (var go in EngineHost.AllObjects(inactive == FindObjectsInactive.Include))
        {
            if (type.IsInstanceOfType(go)) found.Add(go);
            foreach (var c in go.m_Components) if (type.IsInstanceOfType(c) && !c.m_Destroyed) found.Add(c);
        }
        if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
        return found.ToArray();
    }
    public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
    public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
    public static T FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();
    public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);
}

public sealed class GameObject : Object
{
    [NonSerialized] internal List<Component> m_Components = new();
    [NonSerialized] internal bool m_ActiveSelf = true, m_DontDestroy;
    [NonSerialized] internal Component m_Transform;
    [NonSerialized] string m_Tag = "Untagged";
    [NonSerialized] int m_Layer;
    public GameObject() : this("New Game Object") { }
    public GameObject(string name) : this(name, typeof(Transform), true) { }
    public GameObject(string name, params Type[] components) : this(name, components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform), true)
    {
        foreach (var t in components) if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
    }
    internal GameObject(string name, Type transformType, bool root)
    {
        this.name = name;
        m_Transform = Component.Create(transformType, this);
        m_Components.Add(m_Transform);
        EngineHost.s_Roots.Add(this);
    }
    public Transform transform => (Transform)m_Transform;
    public GameObject gameObject => this;
    public bool activeSelf => m_ActiveSelf;
    public bool activeInHierarchy => m_ActiveSelf && !m_Destroyed && (ReferenceEquals(transform.m_Parent, null) || transform.m_Parent.m_GameObject.activeInHierarchy);
    /// <summary>
    /// Any string is stored; Unity throws when a tag that is not defined in the tag manager is
    /// assigned.
    /// </summary>
    public string tag { get => m_Tag; set => m_Tag = value; }
    public int layer { get => m_Layer; set => m_Layer = value; }
    public bool CompareTag(string tag) => m_Tag == tag;
    public void SetActive(bool value)
    {
        if (value == m_ActiveSelf || m_Destroyed) return;
        var was = activeInHierarchy;
        m_ActiveSelf = value;
        if (was != activeInHierarchy) EngineHost.Activation(this, !was);
    }
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        if (type == typeof(RectTransform)) return transform as RectTransform ?? ((Transform)m_Transform).ReplaceWithRect();
        if (type == typeof(Transform)) return null;
        foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            foreach (var r in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                if (r != null && GetComponent(r) == null) AddComponent(r);
        var c = Component.Create(type, this);
        m_Components.Add(c);
        if (!EngineHost.s_Suspended && activeInHierarchy) c.Activate();
        return c;
    }
    public T GetComponent<T>() { foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) return t; return default; }
    public Component GetComponent(Type type) { foreach (var c in m_Components) if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c; return null; }
    public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
    public T[] GetComponents<T>() => m_Components.Where(c => !c.m_Destroyed).OfType<T>().ToArray();
    internal IEnumerable<Component> InChildren(bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) yield break;
        foreach (var c in m_Components.ToArray()) if (!c.m_Destroyed) yield return c;
        foreach (var child in transform.m_Children.ToArray())
            foreach (var c in child.m_GameObject.InChildren(includeInactive)) yield return c;
    }
    internal IEnumerable<Component> InParent(bool includeInactive)
    {
        for (var t = transform; !ReferenceEquals(t, null); t = t.m_Parent)
            if (includeInactive || t.m_GameObject.activeInHierarchy)
                foreach (var c in t.m_GameObject.m_Components.ToArray()) if (!c.m_Destroyed) yield return c;
    }
    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => InChildren(includeInactive).OfType<T>().FirstOrDefault();
    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => InChildren(includeInactive).OfType<T>().ToArray();
    public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
    public T GetComponentInParent<T>(bool includeInactive) => InParent(includeInactive).OfType<T>().FirstOrDefault();
    public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
    public T[] GetComponentsInParent<T>(bool includeInactive) => InParent(includeInactive).OfType<T>().ToArray();
    /// <summary>
    /// Only whole names of active objects match here; Unity also accepts a path such as
    /// "Parent/Child" and walks the hierarchy, which this stub never does.
    /// </summary>
    public static GameObject Find(string name) => EngineHost.AllObjects(false).FirstOrDefault(g => g.name == name);
    /// <summary>
    /// A tag that is not defined gives null here (or the first object carrying that string), unlike
    /// Unity, which throws for a tag missing from the tag manager.
    /// </summary>
    public static GameObject FindGameObjectWithTag(string tag) => EngineHost.AllObjects(false).FirstOrDefault(g => g.m_Tag == tag);
}

public class Component : Object
{
    [NonSerialized] internal GameObject m_GameObject;
    [NonSerialized] internal bool m_Awoken, m_Live;
    internal static Component Create(Type type, GameObject go)
    {
        var c = (Component)Activator.CreateInstance(type, true);
        c.m_GameObject = go;
        return c;
    }
    public GameObject gameObject => m_GameObject;
    public Transform transform => m_GameObject?.transform;
    public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
    public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);
    internal virtual bool EnabledFlag => true;
    /// <summary>The GameObject became active in the hierarchy (or the component was added to an active one).</summary>
    internal void Activate()
    {
        if (m_Destroyed) return;
        if (!m_Awoken) { m_Awoken = true; OnAwake(); }
        if (EnabledFlag && !m_Live && !m_Destroyed && m_GameObject.activeInHierarchy) SetLive(true);
    }
    internal void Deactivate()
    {
        if (m_Live) SetLive(false);
        OnDeactivated();
    }
    internal void SetLive(bool on)
    {
        m_Live = on;
        if (on) EngineHost.s_Live.Add(this); else EngineHost.s_Live.Remove(this);
        OnLive(on);
    }
    internal virtual void OnAwake() { }
    internal virtual void OnLive(bool on) { }
    internal virtual void OnDeactivated() { }
    internal virtual void OnDestroyed() { }
    public T GetComponent<T>() => m_GameObject.GetComponent<T>();
    public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
    public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
    public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
    public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
    public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
    public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
    public T[] GetComponentsInParent<T>() => m_GameObject.GetComponentsInParent<T>();
    public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);
}

public class Behaviour : Component
{
    bool m_Enabled = true;
    internal override bool EnabledFlag => m_Enabled;
    public bool enabled
    {
        get => m_Enabled;
        set
        {
            if (m_Enabled == value) return;
            m_Enabled = value;
            if (m_GameObject == null || !m_GameObject.activeInHierarchy || EngineHost.s_Suspended) return;
            if (value) Activate();
            else if (m_Live) SetLive(false);
        }
    }
    public bool isActiveAndEnabled => m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    [NonSerialized] internal bool m_Started;
    [NonSerialized] internal List<Coroutine> m_Coroutines = new();
    internal override void OnAwake() => Lifecycle.Call(this, "Awake");
    internal override void OnLive(bool on) => Lifecycle.Call(this, on ? "OnEnable" : "OnDisable");
    internal override void OnDeactivated() => StopAllCoroutines();
    internal override void OnDestroyed() { StopAllCoroutines(); if (m_Awoken) Lifecycle.Call(this, "OnDestroy"); }
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (routine == null) throw new NullReferenceException("routine is null");
        if (!m_GameObject.activeInHierarchy)
        {
            Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
            return null;
        }
        return Coroutine.Start(this, routine);
    }
    public Coroutine StartCoroutine(string methodName) => StartCoroutine((IEnumerator)Lifecycle.Call(this, methodName));
    public void StopCoroutine(Coroutine routine) => routine?.Stop();
    public void StopCoroutine(IEnumerator routine) { foreach (var c in m_Coroutines.ToArray()) if (c.m_Root == routine) c.Stop(); }
    public void StopCoroutine(string methodName) { foreach (var c in m_Coroutines.ToArray()) if (c.m_Method == methodName) c.Stop(); }
    public void StopAllCoroutines() { foreach (var c in m_Coroutines.ToArray()) c.Stop(); }
    public void Invoke(string methodName, float time)
    {
        IEnumerator Run() { yield return new WaitForSeconds(time); Lifecycle.Call(this, methodName); }
        if (m_GameObject.activeInHierarchy) Coroutine.Start(this, Run()).m_Method = "invoke:" + methodName;
    }
    public void CancelInvoke(string methodName) => StopCoroutine("invoke:" + methodName);
    public static void print(object message) => Debug.Log(message);
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    public static ScriptableObject CreateInstance(Type type)
    {
        var so = (ScriptableObject)Activator.CreateInstance(type, true);
        so.Wake();
        return so;
    }
    internal void Wake() { Lifecycle.Call(this, "Awake"); Lifecycle.Call(this, "OnEnable"); }
    internal override Object CloneAsset()
    {
        var copy = (ScriptableObject)Activator.CreateInstance(GetType(), true);
        Cloner.CopyFields(this, copy, new Dictionary<Object, Object> { [this] = copy });
        copy.Wake();
        return copy;
    }
}

/// <summary>Finds and calls the magic methods (Awake, Update, OnTriggerStay...) by name at any access level.</summary>
internal static class Lifecycle
{
    static readonly Dictionary<(Type, string), MethodInfo> Cache = new();
    internal static MethodInfo Find(Type type, string name)
    {
        if (Cache.TryGetValue((type, name), out var m)) return m;
        for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
        {
            m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1);
            if (m != null) break;
        }
        return Cache[(type, name)] = m;
    }
    internal static object Call(Object target, string name, object arg = null)
    {
        var m = Find(target.GetType(), name);
        if (m == null) return null;
        try { return m.Invoke(target, m.GetParameters().Length == 1 ? new[] { arg } : null); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        return null;
    }
}

/// <summary>Unity's Instantiate: serialized fields copied, references into the copied hierarchy remapped.</summary>
internal static class Cloner
{
    static readonly Assembly Engine = typeof(Object).Assembly;
    static readonly Dictionary<Type, bool> Serial = new();
    static readonly Dictionary<Type, FieldInfo[]> Fields = new();
    internal static Object Instantiate(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
    {
        if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
        var go = original as GameObject ?? (original as Component)?.gameObject;
        if (go == null)
        {
            var asset = original.CloneAsset();
            asset.m_Destroyed = false;
            asset.name = original.name + "(Clone)";
            return asset;
        }
        var map = new Dictionary<Object, Object>();
        GameObject root;
        EngineHost.s_Suspended = true;
        try
        {
            root = CloneTree(go, map);
            foreach (var pair in map.ToArray()) if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
            root.name = go.name + "(Clone)";
            var t = root.transform;
            if (parent != null && !worldStays) t.SetParent(parent, false);
            else
            {
                t.SetPositionAndRotation(go.transform.position, go.transform.rotation);
                if (parent != null) t.SetParent(parent, true);
            }
            if (position.HasValue) t.SetPositionAndRotation(position.Value, rotation.Value);
        }
        finally { EngineHost.s_Suspended = false; }
        if (root.activeInHierarchy) EngineHost.Activation(root, true);
        return map[original];
    }
    static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
    {
        var go = new GameObject(src.name, src.m_Transform.GetType(), true) { tag = src.tag, layer = src.layer };
        go.m_ActiveSelf = src.m_ActiveSelf;
        map[src] = go;
        map[src.m_Transform] = go.m_Transform;
        foreach (var c in src.m_Components)
        {
            if (c == src.m_Transform || c.m_Destroyed) continue;
            var copy = Component.Create(c.GetType(), go);
            go.m_Components.Add(copy);
            map[c] = copy;
        }
        foreach (var child in src.transform.m_Children) CloneTree(child.m_GameObject, map).transform.SetParent(go.transform, false);
        return go;
    }
    static FieldInfo[] FieldsOf(Type type)
    {
        if (Fields.TryGetValue(type, out var f)) return f;
        var list = new List<FieldInfo>();
        for (var t = type; t != null && t != typeof(Object) && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (field.IsNotSerialized || field.IsInitOnly || field.IsLiteral) continue;
                if (field.DeclaringType.Assembly == Engine || (field.IsPublic || field.IsDefined(typeof(SerializeField))) && Serializable(field.FieldType))
                    list.Add(field);
            }
        return Fields[type] = list.ToArray();
    }
    static bool Serializable(Type t)
    {
        if (Serial.TryGetValue(t, out var s)) return s;
        Serial[t] = true;
        if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.Assembly == Engine) s = true;
        else if (t.IsArray) s = t.GetArrayRank() == 1 && Serializable(t.GetElementType());
        else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) s = Serializable(t.GetGenericArguments()[0]);
        else s = t.IsSerializable && !t.IsAbstract && !t.IsInterface && !typeof(Delegate).IsAssignableFrom(t) && t.Namespace?.StartsWith("System") != true && !t.IsGenericTypeDefinition;
        return Serial[t] = s;
    }
    internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth = 0)
    {
        foreach (var f in FieldsOf(src.GetType())) f.SetValue(dst, CopyValue(f.GetValue(src), map, depth));
    }
    static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
    {
        switch (v)
        {
            case null: return null;
            case Object o: return map.TryGetValue(o, out var m) ? m : o;
            case string: case Delegate: case Type: return v;
            case Array a:
                var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (var i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map, depth), i);
                return arr;
            case IList l when v.GetType().IsGenericType:
                var list = (IList)Activator.CreateInstance(v.GetType());
                foreach (var e in l) list.Add(CopyValue(e, map, depth));
                return list;
            case IDictionary d:
                var dict = (IDictionary)Activator.CreateInstance(v.GetType());
                foreach (DictionaryEntry e in d) dict[CopyValue(e.Key, map, depth)] = CopyValue(e.Value, map, depth);
                return dict;
        }
        var t = v.GetType();
        if (t.IsPrimitive || t.IsEnum || depth > 7) return t.IsValueType ? v : null;
        if (t.IsValueType)
        {
            if (FieldsOf(t).All(f => f.FieldType.IsPrimitive || f.FieldType.IsEnum)) return v;
            var box = System.Runtime.CompilerServices.RuntimeHelpers.GetObjectValue(v);
            CopyFields(box, box, map, depth + 1);
            return box;
        }
        if (!Serializable(t)) return v;
        object copy;
        try { copy = Activator.CreateInstance(t, true); }
        catch (MissingMethodException) { copy = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t); }
        CopyFields(v, copy, map, depth + 1);
        return copy;
    }
}

public static class Resources
{
    static readonly Dictionary<string, Object> Assets = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Stand-in-only: the game registers its prefabs and assets under their Resources path.</summary>
    public static void Register(string path, Object asset) => Assets[path] = asset;
    public static Object Load(string path) => Assets.TryGetValue(path, out var a) && a ? a : null;
    public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
    public static Object Load(string path, Type type)
    {
        var a = Load(path);
        if (type.IsInstanceOfType(a)) return a;
        return a is GameObject go && typeof(Component).IsAssignableFrom(type) ? go.GetComponent(type) : null;
    }
}

public static class Debug
{
    static void Write(string level, object message) => EngineHost.Output($"[{level,-7}: Unity Log] {message}");
    public static void Log(object message) => Write("Info", message);
    public static void LogWarning(object message) => Write("Warning", message);
    public static void LogError(object message) => Write("Error", message);
    public static void LogException(Exception exception) => Write("Error", exception);
}

[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
[AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
public class PropertyAttribute : Attribute { }
/// <summary>
/// These four constructors drop their arguments, unlike Unity's attributes, which keep them in
/// public fields (header, tooltip, height, min and max), so reflection over these attributes finds
/// no such values here.
/// </summary>
public sealed class HeaderAttribute : PropertyAttribute { public HeaderAttribute(string header) { } }
public sealed class TooltipAttribute : PropertyAttribute { public TooltipAttribute(string tooltip) { } }
public sealed class SpaceAttribute : PropertyAttribute { public SpaceAttribute(float height = 8f) { } }
public sealed class RangeAttribute : PropertyAttribute { public RangeAttribute(float min, float max) { } }
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent : Attribute
{
    public Type m_Type0, m_Type1, m_Type2;
    public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
    public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) => m_Type1 = requiredComponent2;
    public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) : this(requiredComponent, requiredComponent2) => m_Type2 = requiredComponent3;
}
[AttributeUsage(AttributeTargets.Class)]
public sealed class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) => this.order = order; }
/// <summary>
/// AddComponent never reads this attribute, so a second copy of such a component is added here;
/// Unity refuses the second copy and returns null.
/// </summary>
[AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
