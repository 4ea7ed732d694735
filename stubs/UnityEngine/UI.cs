// Stand-in for UnityEngine.UI: graphics and the canvas scaler keep their values; nothing is drawn.
namespace UnityEngine.UI;

[RequireComponent(typeof(RectTransform)), RequireComponent(typeof(CanvasRenderer))]
public abstract class Graphic : MonoBehaviour
{
    public Color color = Color.white;
    public bool raycastTarget = true;
    public Material material;
    public RectTransform rectTransform => transform as RectTransform;
    public Canvas canvas => GetComponentInParent<Canvas>(true);
}
public abstract class MaskableGraphic : Graphic
{
    public bool maskable = true;
}
public class Image : MaskableGraphic
{
    public Sprite sprite;
    public float fillAmount = 1f;
    public bool preserveAspect;
}
/// <summary>
/// Unlike Unity's scaler, this one never applies a scale to any Canvas from these values.
/// </summary>
public class CanvasScaler : MonoBehaviour
{
    public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
    public ScaleMode uiScaleMode;
    public Vector2 referenceResolution = new(800f, 600f);
    public float matchWidthOrHeight, scaleFactor = 1f;
}
