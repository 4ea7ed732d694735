// Stand-in for UnityEngine's Transform and RectTransform: the hierarchy with full TRS math.
using System.Collections;
using System.Collections.Generic;
namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    [System.NonSerialized] internal Transform m_Parent;
    [System.NonSerialized] internal List<Transform> m_Children = new();
    internal Vector3 m_LocalPosition;
    internal Quaternion m_LocalRotation = Quaternion.identity;
    internal Vector3 m_LocalScale = Vector3.one;
    public bool hasChanged { get; set; } = true;
    public Vector3 localPosition { get => m_LocalPosition; set { m_LocalPosition = value; hasChanged = true; } }
    public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = Quaternion.Normalize(value); hasChanged = true; } }
    public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; hasChanged = true; } }
    public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
    public Vector3 position
    {
        get => m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
        set => localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
        set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
    public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
    public Matrix4x4 localToWorldMatrix => m_Parent == null ? Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale) : m_Parent.localToWorldMatrix * Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    public Transform parent { get => m_Parent; set => SetParent(value, true); }
    public Transform root { get { var t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
    public int childCount => m_Children.Count;
    public Transform GetChild(int index) => m_Children[index];
    public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
    /// <summary>
    /// A root always gives 0 in this stub, whereas Unity gives its index among the scene's root
    /// objects.
    /// </summary>
    public int GetSiblingIndex() => m_Parent != null ? m_Parent.m_Children.IndexOf(this) : 0;
    public void SetSiblingIndex(int index)
    {
        // On a root this stub does nothing, whereas Unity reorders the scene's root objects.
        if (m_Parent == null) return;
        m_Parent.m_Children.Remove(this);
        m_Parent.m_Children.Insert(Mathf.Clamp(index, 0, m_Parent.m_Children.Count), this);
    }
    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (p == this || (p != null && p.IsChildOf(this))) return;
        Vector3 pos = position, scale = lossyScale;
        var rot = rotation;
        var wasActive = m_GameObject.activeInHierarchy;
        if (m_Parent != null) m_Parent.m_Children.Remove(this);
        else EngineHost.s_Roots.Remove(m_GameObject);
        m_Parent = p;
        if (p != null) p.m_Children.Add(this);
        else EngineHost.s_Roots.Add(m_GameObject);
        if (worldPositionStays)
        {
            position = pos;
            rotation = rot;
            var ps = p == null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
        }
        hasChanged = true;
        if (wasActive != m_GameObject.activeInHierarchy && !EngineHost.s_Suspended) EngineHost.Activation(m_GameObject, !wasActive);
    }
    static float Div(float a, float b) => b == 0f ? a : a / b;
    public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
    public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
    public Vector3 TransformPoint(Vector3 p)
    {
        var v = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, p);
        return m_Parent == null ? v : m_Parent.TransformPoint(v);
    }
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        if (m_Parent != null) p = m_Parent.InverseTransformPoint(p);
        return InvScale(Quaternion.Inverse(m_LocalRotation) * (p - m_LocalPosition));
    }
    public Vector3 TransformDirection(Vector3 d) => rotation * d;
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    public Vector3 TransformVector(Vector3 v)
    {
        v = m_LocalRotation * Vector3.Scale(m_LocalScale, v);
        return m_Parent == null ? v : m_Parent.TransformVector(v);
    }
    public Vector3 InverseTransformVector(Vector3 v)
    {
        if (m_Parent != null) v = m_Parent.InverseTransformVector(v);
        return InvScale(Quaternion.Inverse(m_LocalRotation) * v);
    }
    Vector3 InvScale(Vector3 v) => new(Div(v.x, m_LocalScale.x), Div(v.y, m_LocalScale.y), Div(v.z, m_LocalScale.z));
    public void Translate(Vector3 t, Space relativeTo = Space.Self) => position += relativeTo == Space.World ? t : TransformDirection(t);
    public void Rotate(Vector3 euler, Space relativeTo = Space.Self)
    {
        var q = Quaternion.Euler(euler);
        if (relativeTo == Space.Self) localRotation = m_LocalRotation * q;
        else rotation = q * rotation;
    }
    public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
    {
        if (relativeTo == Space.Self) localRotation = m_LocalRotation * Quaternion.AngleAxis(angle, axis);
        else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
    }
    public void RotateAround(Vector3 point, Vector3 axis, float angle)
    {
        var q = Quaternion.AngleAxis(angle, axis);
        position = point + q * (position - point);
        rotation = q * rotation;
    }
    public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
    public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
    public void LookAt(Vector3 worldPosition, Vector3 worldUp) { var d = worldPosition - position; if (d != Vector3.zero) rotation = Quaternion.LookRotation(d, worldUp); }
    public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.m_Parent) if (t == p) return true; return false; }
    public Transform Find(string n)
    {
        var t = this;
        foreach (var part in n.Split('/'))
        {
            if (part.Length == 0) continue;
            Transform next = null;
            foreach (var c in t.m_Children) if (c.name == part) { next = c; break; }
            if (next == null) return null;
            t = next;
        }
        return t;
    }
    internal RectTransform ReplaceWithRect()
    {
        var r = (RectTransform)Create(typeof(RectTransform), m_GameObject);
        r.m_LocalPosition = m_LocalPosition; r.m_LocalRotation = m_LocalRotation; r.m_LocalScale = m_LocalScale;
        r.m_Parent = m_Parent;
        r.m_Children = m_Children;
        foreach (var c in m_Children) c.m_Parent = r;
        if (m_Parent != null) m_Parent.m_Children[m_Parent.m_Children.IndexOf(this)] = r;
        m_GameObject.m_Components[0] = r;
        m_GameObject.m_Transform = r;
        r.m_Awoken = m_Awoken;
        if (m_Live) { SetLive(false); r.SetLive(true); }
        m_Destroyed = true;
        return r;
    }
}

/// <summary>Keeps its layout values; nothing is laid out or drawn.</summary>
public sealed class RectTransform : Transform
{
    public Vector2 anchorMin = new(0.5f, 0.5f), anchorMax = new(0.5f, 0.5f), pivot = new(0.5f, 0.5f), anchoredPosition, sizeDelta = new(100f, 100f);
    public Vector2 offsetMin
    {
        get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
        set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
    }
    public Vector2 offsetMax
    {
        get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
        set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
    }
    /// <summary>
    /// The size here is always sizeDelta, so stretched anchors are ignored; Unity adds the parent
    /// rect's size times (anchorMax − anchorMin), so with anchors 0 to 1 and sizeDelta 0 Unity
    /// gives the parent's size and this stub gives 0 by 0.
    /// </summary>
    public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
}
