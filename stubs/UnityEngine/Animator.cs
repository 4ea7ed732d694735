// Stand-in for UnityEngine's Animator: parameters, speed and the humanoid bones its prefab maps.
using System.Collections.Generic;
namespace UnityEngine;

public enum HumanBodyBones
{
    Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder,
    LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand, LeftToes, RightToes, LeftEye, RightEye, Jaw, UpperChest = 54, LastBone = 55,
}

public class Animator : Behaviour
{
    static readonly Dictionary<string, int> s_Hashes = new();
    /// <summary>Stand-in-only: the humanoid bones its prefab maps; a humanoid has at least one.</summary>
    public Dictionary<HumanBodyBones, Transform> boneMap = new();
    Dictionary<int, object> m_Parameters = new();
    public float speed = 1f;
    public bool applyRootMotion;
    public bool isHuman => boneMap.Count > 0;
    public Transform GetBoneTransform(HumanBodyBones humanBoneId) => boneMap.TryGetValue(humanBoneId, out var t) ? t : null;
    /// <summary>
    /// Names get numbers 1, 2, 3 in the order they are first asked for in this stub, unlike Unity's
    /// fixed hash of the name, so ids can differ between runs.
    /// </summary>
    public static int StringToHash(string name)
    {
        if (!s_Hashes.TryGetValue(name, out var h)) s_Hashes[name] = h = s_Hashes.Count + 1;
        return h;
    }
    T Get<T>(int id) => m_Parameters.TryGetValue(id, out var v) && v is T t ? t : default;
    public void SetBool(string name, bool value) => m_Parameters[StringToHash(name)] = value;
    public void SetBool(int id, bool value) => m_Parameters[id] = value;
    public bool GetBool(string name) => Get<bool>(StringToHash(name));
    public bool GetBool(int id) => Get<bool>(id);
    public void SetFloat(string name, float value) => m_Parameters[StringToHash(name)] = value;
    public void SetFloat(int id, float value) => m_Parameters[id] = value;
    /// <summary>
    /// dampTime and deltaTime are ignored here and the value is set at once, unlike Unity, which
    /// eases toward it.
    /// </summary>
    public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
    public float GetFloat(string name) => Get<float>(StringToHash(name));
    public float GetFloat(int id) => Get<float>(id);
    public void SetInteger(string name, int value) => m_Parameters[StringToHash(name)] = value;
    public void SetInteger(int id, int value) => m_Parameters[id] = value;
    public int GetInteger(string name) => Get<int>(StringToHash(name));
    public int GetInteger(int id) => Get<int>(id);
    public void SetTrigger(string name) => m_Parameters[StringToHash(name)] = true;
    public void SetTrigger(int id) => m_Parameters[id] = true;
    public void ResetTrigger(string name) => m_Parameters[StringToHash(name)] = false;
    public void ResetTrigger(int id) => m_Parameters[id] = false;
    public void Rebind() => m_Parameters.Clear();
}
