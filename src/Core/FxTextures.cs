using UnityEngine;

namespace BuckshotRoulette.Core;

internal static class FxTextures
{
    /// <summary>
    /// Built once and shared by every caller.
    /// </summary>
    private static Texture2D _smoke;

    /// <summary>
    /// Soft round puff for the muzzle smoke: radial alpha falloff with a little noise, so the cloud breaks up instead of reading as a disc.
    /// </summary>
    public static Texture2D Smoke()
    {
        if (_smoke != null)
        {
            return _smoke;
        }

        const int Size = 64;
        _smoke = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
        _smoke.wrapMode = TextureWrapMode.Clamp;
        _smoke.name = "BuckshotRoulette Smoke";

        Color[] pixels = new Color[Size * Size];
        for (int y = 0; y < Size; y++)
        {
            for (int x = 0; x < Size; x++)
            {
                // Maps pixel centres to -1..1. The corners lie outside the unit circle, so radial
                // is 0 there.
                float dx = ((x + 0.5f) / Size) * 2f - 1f;
                float dy = ((y + 0.5f) / Size) * 2f - 1f;
                float radial = Mathf.Clamp01(1f - Mathf.Sqrt((dx * dx) + (dy * dy)));
                radial = radial * radial * (3f - (2f * radial));   // Smoothstep: hard-ish core, feathered edge
                // The noise scales alpha to roughly 70–100% of the falloff.
                float noise = 0.7f + (0.3f * Mathf.PerlinNoise(x * 0.15f, y * 0.15f));
                pixels[(y * Size) + x] = new Color(1f, 1f, 1f, radial * noise);
            }
        }

        _smoke.SetPixels(pixels);
        _smoke.Apply();
        return _smoke;
    }

    private static Shader _alphaShader;
    /// <summary>
    /// A failed search is remembered too, so a missing shader gives one error and then null on
    /// every later call.
    /// </summary>
    private static bool _shaderSearched;

    /// <summary>
    /// Particle material with its texture as the main texture, using the first alpha-blended shader found in the build.
    /// Returns null when none of the candidate shaders is present.
    /// </summary>
    public static Material AlphaMaterial(string name, Texture texture)
    {
        if (!_shaderSearched)
        {
            _shaderSearched = true;
            foreach (string candidate in AlphaShaders)
            {
                _alphaShader = Shader.Find(candidate);
                if (_alphaShader != null)
                {
                    Plugin.Log.LogInfo("Эффекты: шейдер " + candidate);
                    break;
                }
            }

            if (_alphaShader == null)
            {
                Plugin.Log.LogError("Эффекты: в сборке игры нет шейдера с альфа-смешиванием, частицы выключены");
            }
        }

        // Queue 3000 is Unity's Transparent queue, drawn after opaque geometry. Each call returns
        // a new Material.
        return _alphaShader == null ? null : new Material(_alphaShader) { name = name, mainTexture = texture, renderQueue = 3000 };
    }

    /// <summary>
    /// Listed in order of preference; the first shader found wins.
    /// </summary>
    private static readonly string[] AlphaShaders =
    {
        "Sprites/Default",
        "Legacy Shaders/Particles/Alpha Blended",
        "Unlit/Transparent",
    };
}
