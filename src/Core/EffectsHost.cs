using UnityEngine;

namespace BuckshotRoulette.Core;

/// <summary>
/// Host component for full-screen behaviours: the nausea swirl (lens distortion and zoom wobble with a green vignette and desaturation,
/// fading in over a second and out over the last two).
/// </summary>
internal sealed class EffectsHost : MonoBehaviour
{
    public static EffectsHost Instance { get; private set; }

    private const float NauseaFadeIn = 1f;
    private const float NauseaFadeOut = 2f;

    private float _nauseaDuration;
    private float _nauseaElapsed;

    public static void Create(GameObject owner)
    {
        Instance = owner.AddComponent<EffectsHost>();
    }

    public void StartNausea(float seconds)
    {
        _nauseaDuration = seconds;
        _nauseaElapsed = 0;
    }

    private void Update()
    {
        // Both fields start at zero, so nothing runs until StartNausea. Calling StartNausea(0)
        // also does nothing.
        if (_nauseaElapsed >= _nauseaDuration)
        {
            return;
        }

        _nauseaElapsed += Time.deltaTime;
        ApplyNausea();
    }

    private void ApplyNausea()
    {
        PostProcessing pp = PostProcessing.Instance;
        CameraZoom zoom = CameraZoom.Instance;
        // Time still advances while the game's post-processing or zoom is missing, so the effect
        // does not run longer because of it.
        if (pp == null || zoom == null)
        {
            return;
        }

        // Envelope: ramp up then ramp out, so the swirl reads as a hit rather than a permanent state.
        float remaining = _nauseaDuration - _nauseaElapsed;
        // For a 5 s duration the envelope is 0.5 at 0.5 s, 1 from 1 s to 3 s, and 0.5 at 4 s. For
        // durations under 3 s it never reaches 1: at 2 s it peaks at 0.5.
        float envelope = Mathf.Clamp01(_nauseaElapsed / NauseaFadeIn) * Mathf.Clamp01(remaining / NauseaFadeOut);
        float phase = _nauseaElapsed;

        // The overrides are reapplied every frame with this object as the owner. The 0.35 Hz
        // distortion and 0.23 Hz zoom do not line up, so the wobble avoids a simple repeating
        // beat.
        pp.LensDistortionOverride(45f * envelope * Mathf.Sin(phase * Mathf.PI * 2f * 0.35f), 6f, 6f, 0.15f, gameObject);
        zoom.OverrideZoomSet(zoom.playerZoomDefault + (12f * envelope * Mathf.Sin(phase * Mathf.PI * 2f * 0.23f)), 0.15f, 3f, 3f, gameObject, 30);

        // Sickly desaturation with a green cast, recovering on the same envelope.
        pp.VignetteOverride(new Color(0.25f, 0.60f, 0.10f), 0.4f * envelope, 0.6f, 3f, 3f, 0.15f, gameObject, 30);
        pp.SaturationOverride(-25f * envelope, 3f, 3f, 0.15f, gameObject, 30);
    }
}
