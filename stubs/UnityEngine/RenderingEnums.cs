// Stand-in for UnityEngine.Rendering's enums.
namespace UnityEngine.Rendering;

public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
public enum IndexFormat { UInt16, UInt32 }
