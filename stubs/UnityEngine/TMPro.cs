// Stand-in for TextMeshPro: text components keep their text and style.
using System;
using UnityEngine;
using UnityEngine.UI;
namespace TMPro;

public enum TextAlignmentOptions
{
    TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, Midline = 4098,
}
public class TMP_FontAsset : ScriptableObject { }
public static class TMP_Settings
{
    /// <summary>The setter is stand-in-only: the game sets its font.</summary>
    public static TMP_FontAsset defaultFontAsset { get; set; }
}
/// <summary>
/// No mesh is built in this stub, so changing text, size or style regenerates nothing, unlike
/// TextMeshPro.
/// </summary>
public abstract class TMP_Text : MaskableGraphic
{
    [SerializeField] string m_text = "";
    public virtual string text { get => m_text; set => m_text = value ?? ""; }
    public TMP_FontAsset font;
    public float fontSize = 36f, outlineWidth;
    public bool enableAutoSizing, richText = true, enableWordWrapping = true;
    public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
    public float alpha { get => color.a; set => color = new Color(color.r, color.g, color.b, value); }
    public void SetText(string sourceText) => text = sourceText;
}
public class TextMeshProUGUI : TMP_Text { }
public class TextMeshPro : TMP_Text { }
