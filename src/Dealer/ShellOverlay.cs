using System.Collections;
using BuckshotRoulette.Logic;
using BuckshotRoulette.Shells;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BuckshotRoulette.Dealer;

/// <summary>
/// The shell reveal spelled out for the camera: shotgun shells drop one by one into a row, so the player sees
/// how many rounds are loaded and whether they are live without getting close.
/// </summary>
internal sealed class ShellOverlay : MonoBehaviour
{
    /// <summary>
    /// One overlay lives for the whole session: it is created on first use, survives scene loads,
    /// and a new Show restarts it rather than stacking a second one.
    /// </summary>
    private static ShellOverlay _instance;
    private static Sprite _liveSprite;
    private static Sprite _blankSprite;

    private CanvasGroup _group;
    private RectTransform _row;
    private TextMeshProUGUI _label;
    private Coroutine _running;

    private const float InsertInterval = 0.3f;
    private const float HoldSeconds = 1.8f;
    private const float FadeSeconds = 0.45f;

    /// <summary>
    /// Plays the readout for <paramref name="magazine"/>, restarting it if it is already running. Does nothing for an empty magazine.
    /// </summary>
    public static void Show(ShellMagazine magazine)
    {
        // The canvas is not created until some magazine actually has shells.
        if (magazine == null || magazine.IsEmpty)
        {
            return;
        }

        if (_instance == null)
        {
            _instance = Create();
        }

        _instance.Begin(magazine);
    }

    private static ShellOverlay Create()
    {
        GameObject go = new GameObject("BuckshotRoulette Shell Overlay");
        DontDestroyOnLoad(go);

        Canvas canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sort order 500 draws this canvas above overlay canvases with a lower order.
        canvas.sortingOrder = 500;
        CanvasScaler scaler = go.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // 0.5 weighs screen width and height equally, so the panel keeps its proportions on
        // non-16:9 screens.
        scaler.matchWidthOrHeight = 0.5f;

        ShellOverlay overlay = go.AddComponent<ShellOverlay>();
        overlay._group = go.AddComponent<CanvasGroup>();
        // It starts invisible. It blocks no raycasts, so the readout never takes clicks away from
        // the game.
        overlay._group.alpha = 0;
        overlay._group.blocksRaycasts = false;
        overlay._group.interactable = false;

        // A panel at the bottom centre of the screen holding the shell row and the label.
        GameObject panel = new GameObject("Panel", typeof(RectTransform));
        panel.transform.SetParent(go.transform, false);
        RectTransform panelRect = (RectTransform)panel.transform;
        panelRect.anchorMin = panelRect.anchorMax = new Vector2(0.5f, 0);
        panelRect.pivot = new Vector2(0.5f, 0);
        panelRect.anchoredPosition = new Vector2(0, 150);
        panelRect.sizeDelta = new Vector2(900, 230);

        GameObject rowObject = new GameObject("Shells", typeof(RectTransform));
        rowObject.transform.SetParent(panel.transform, false);
        overlay._row = (RectTransform)rowObject.transform;
        overlay._row.anchorMin = overlay._row.anchorMax = new Vector2(0.5f, 0.5f);
        overlay._row.anchoredPosition = new Vector2(0, 18);
        overlay._row.sizeDelta = new Vector2(10, 10);

        GameObject labelObject = new GameObject("Label", typeof(RectTransform));
        labelObject.transform.SetParent(panel.transform, false);
        RectTransform labelRect = (RectTransform)labelObject.transform;
        labelRect.anchorMin = labelRect.anchorMax = new Vector2(0.5f, 0);
        labelRect.pivot = new Vector2(0.5f, 0);
        labelRect.anchoredPosition = new Vector2(0, 12);
        labelRect.sizeDelta = new Vector2(860, 44);

        overlay._label = labelObject.AddComponent<TextMeshProUGUI>();
        overlay._label.alignment = TextAlignmentOptions.Center;
        overlay._label.fontSize = 30;
        overlay._label.color = Color.white;
        overlay._label.raycastTarget = false;
        if (TMP_Settings.defaultFontAsset != null)
        {
            overlay._label.font = TMP_Settings.defaultFontAsset;
        }

        _liveSprite = MakeShellSprite(new Color32(0xC8, 0x3A, 0x22, 0xFF));   // Red hull
        _blankSprite = MakeShellSprite(new Color32(0x2C, 0x6F, 0xD6, 0xFF));  // Blue hull
        return overlay;
    }

    private void Begin(ShellMagazine magazine)
    {
        if (_running != null)
        {
            // The old run is stopped before the row is cleared. Otherwise it would keep adding
            // shells to the new row or animate shells that are being destroyed.
            StopCoroutine(_running);
        }

        // Destroy only takes effect at the end of the frame, so the children are not removed while
        // this loop walks the row.
        foreach (Transform child in _row)
        {
            Destroy(child.gameObject);
        }

        _running = StartCoroutine(Play(magazine.Live, magazine.Blank));
    }

    private IEnumerator Play(int live, int blank)
    {
        _label.text = "";
        // All timing uses unscaled time or realtime waits, so the readout still plays when
        // Time.timeScale is 0.
        _group.alpha = 0;

        // Fade the panel in before the shells are placed.
        float t = 0f;
        while (t < 0.25f)
        {
            _group.alpha = t / 0.25f;
            yield return null;
            t += Time.unscaledDeltaTime;
        }

        _group.alpha = 1f;

        // Live ones first: the eye lands on the dangerous count, then reads how many blanks for contrast.
        System.Collections.Generic.List<bool> order = new System.Collections.Generic.List<bool>();
        for (int i = 0; i < live; i++)
        {
            order.Add(true);
        }

        for (int i = 0; i < blank; i++)
        {
            order.Add(false);
        }

        // This centres the row on the panel. For 5 shells, start = -(4 * 82) / 2 = -164, giving
        // slots at -164, -82, 0, 82 and 164. The 82 px step leaves a 30 px gap between 52 px
        // shells.
        float start = -(order.Count - 1) * 82f / 2f;
        for (int i = 0; i < order.Count; i++)
        {
            Image shell = NewShell(order[i], new Vector2(start + i * 82f, 0));
            // The click plays at the main camera, or at the world origin when there is no main
            // camera.
            GunFx.Click(ListenerPosition());
            // Yielding the IEnumerator runs DropIn as a nested coroutine and waits for it to
            // finish. Each shell takes about 0.22 + 0.3 s, so 6 shells take about 3.1 s before the
            // label appears.
            yield return DropIn(shell.rectTransform);
            yield return new WaitForSecondsRealtime(InsertInterval);
        }

        _label.text = Core.Texts.T(
            $"Боевых: {live}   Холостых: {blank}",
            $"Live: {live}   Blank: {blank}");
        yield return new WaitForSecondsRealtime(HoldSeconds);

        t = 0f;
        while (t < FadeSeconds)
        {
            _group.alpha = 1f - (t / FadeSeconds);
            yield return null;
            t += Time.unscaledDeltaTime;
        }

        _group.alpha = 0;
        // Marks the overlay idle once the fade-out has finished.
        _running = null;
    }

    private Image NewShell(bool isLive, Vector2 position)
    {
        GameObject go = new GameObject(isLive ? "Live" : "Blank", typeof(RectTransform), typeof(Image));
        go.transform.SetParent(_row, false);
        Image image = go.GetComponent<Image>();
        image.sprite = isLive ? _liveSprite : _blankSprite;
        image.raycastTarget = false;
        image.rectTransform.sizeDelta = new Vector2(52, 140);
        // DropIn finds the slot by subtracting this same 90 px, so the two offsets must change
        // together.
        image.rectTransform.anchoredPosition = position + new Vector2(0, 90); // Starts above its slot, drops in
        image.color = new Color(1, 1, 1, 0);
        // The 1.35 start scale must match the start of the Lerp in DropIn.
        image.rectTransform.localScale = Vector3.one * 1.35f;
        return image;
    }

    /// <summary>
    /// The shell drops from above its slot, fading in and shrinking to its size as it eases in and settles.
    /// </summary>
    private static IEnumerator DropIn(RectTransform rect)
    {
        Image image = rect.GetComponent<Image>();
        Vector2 end = rect.anchoredPosition - new Vector2(0, 90);
        Vector2 from = rect.anchoredPosition;
        for (float t = 0f; t < 0.22f; t += Time.unscaledDeltaTime)
        {
            // Cubic ease-out, fast first and slow at the end. Halfway through, eased = 1 - 0.5³ =
            // 0.875.
            float eased = 1f - Mathf.Pow(1f - (t / 0.22f), 3f);
            rect.anchoredPosition = Vector2.Lerp(from, end, eased);
            rect.localScale = Vector3.one * Mathf.Lerp(1.35f, 1f, eased);
            // 0.132 s is 60% of the 0.22 s drop, so the shell is fully opaque before it settles.
            image.color = new Color(1, 1, 1, Mathf.Clamp01(t / 0.132f));
            yield return null;
        }

        // The loop exits on a frame with t below 0.22, so the final values are set exactly here.
        rect.anchoredPosition = end;
        rect.localScale = Vector3.one;
        image.color = Color.white;
    }

    private static Vector3 ListenerPosition()
    {
        Camera cam = Camera.main;
        return cam != null ? cam.transform.position : Vector3.zero;
    }

    /// <summary>
    /// A shotgun shell seen from the side: a brass head, a dark band and a hull-coloured body with a rounded top, drawn at 52 x 140 px so the reveal costs no asset.
    /// </summary>
    private static Sprite MakeShellSprite(Color32 body)
    {
        Color32 brass = new Color32(0xC8, 0xA2, 0x4A, 0xFF);
        Color32 brassDark = new Color32(0x8A, 0x6E, 0x2C, 0xFF);
        Color32 mouth = new Color32(0x16, 0x10, 0x10, 0xFF);

        // The texture is 52 x 140, matching the Image's sizeDelta, so it is drawn at one texel per
        // UI unit.
        Texture2D texture = new Texture2D(52, 140, TextureFormat.RGBA32, false);
        texture.filterMode = FilterMode.Bilinear;
        Color32[] pixels = new Color32[52 * 140];

        // Rounded casing: a body column topped by a half circle, with the brass head darker at the rim.
        float radius = 24f;
        for (int y = 0; y < 140; y++)
        {
            for (int x = 0; x < 52; x++)
            {
                // 25.5 is the midpoint of columns 0..51.
                float dx = x - 25.5f;
                float limit = radius;
                // Texture row 0 is the bottom, so the cap is above row 116 (140 - 24). At y = 139
                // the half-width is sqrt(576 - 23²) ≈ 6.9 px.
                if (y > 140 - radius)
                {
                    limit = Mathf.Sqrt(Mathf.Max(0, radius * radius - ((y - (140 - radius)) * (y - (140 - radius)))));
                }

                bool filled = Mathf.Abs(dx) <= limit;
                Color32 color = new Color32(0, 0, 0, 0);
                if (filled)
                {
                    if (y < 32)
                    {
                        // The outer 4 px of the brass head are darker, which gives it a rim.
                        color = Mathf.Abs(dx) > radius - 4 ? brassDark : brass;
                    }
                    else if (y < 36)
                    {
                        color = mouth;
                    }
                    else
                    {
                        // The outer 3 px of the hull are blended 45% toward black as edge shading.
                        color = Mathf.Abs(dx) > radius - 3 ? Color32.Lerp(body, new Color32(0, 0, 0, 0xFF), 0.45f) : body;
                    }
                }

                pixels[(y * 52) + x] = color;
            }
        }

        texture.SetPixels32(pixels);
        // Marking the texture non-readable drops its CPU copy. Its pixels cannot be read or
        // changed after this.
        texture.Apply(false, true);
        return Sprite.Create(texture, new Rect(0, 0, 52, 140), new Vector2(0.5f, 0.5f), 100f);
    }
}
