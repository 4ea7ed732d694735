/*
 * Plays a short handcuff snap whose clip is synthesized once on first use and cached in a Sound.
 * The clip mixes two decaying clicks, 45 ms apart, under a short fade-in and fade-out.
 */
using BuckshotRoulette.Core;
using UnityEngine;
using Random = System.Random;

namespace BuckshotRoulette.Items;

/// <summary>
/// Щелчок защёлкнутых наручников.
/// </summary>
internal static class HandcuffsFx
{
    private static Sound _snap;

    public static void Play(Vector3 position)
    {
        _snap ??= new Sound
        {
            Sounds = [CreateSnap()],
            Volume = 0.75f,
            VolumeRandom = 0f,
            PitchRandom = 0.025f,
        };
        _snap.Play(position);
    }

    /// <summary>Два сухих звонких клика с разницей 45 мс.</summary>
    private static AudioClip CreateSnap()
    {
        // 44100 × 0.28 ≈ 12348 samples.
        var length = Mathf.CeilToInt(44_100 * 0.28f);
        var data = new float[length];
        // Fixed seed; both clicks draw from the same generator.
        var random = new Random(4817);
        for (var index = 0; index < length; index += 1)
        {
            var time = index / 44_100f;
            // A click consumes a random draw only once it has started, so the draw order depends
            // on the time.
            var sample = Click(time, 0f, 1f, random) + Click(time, 0.045f, 0.58f, random);
            var attack = Mathf.Clamp01(time / 0.001f);
            // 1 ms attack, and the last 45 ms fade out; at 0.26 s the release is 0.02 / 0.045 ≈
            // 0.44.
            var release = Mathf.Clamp01((0.28f - time) / 0.045f);
            data[index] = Mathf.Clamp(sample * attack * release * 0.65f, -1f, 1f);
        }
        var clip = AudioClip.Create("BuckshotRoulette Handcuff Snap", length, 1, 44_100, false);
        clip.SetData(data, 0);
        return clip;
    }

    private static float Click(float time, float start, float volume, Random random)
    {
        var local = time - start;
        if (local < 0f) return 0f;
        // The noise burst decays fast: after 10 ms it is at exp(−0.95) ≈ 0.39.
        var noise = ((float)random.NextDouble() * 2f - 1f) * Mathf.Exp(-local * 95f);
        // Two ringing partials, at 1450 Hz and 3270 Hz, give the metallic tone.
        var tone = Mathf.Sin(local * Mathf.PI * 2f * 1450f) * Mathf.Exp(-local * 24f) * 0.55f
                 + Mathf.Sin(local * Mathf.PI * 2f * 3270f) * Mathf.Exp(-local * 38f) * 0.22f;
        // A 420 Hz component adds the low body of the click.
        var low = Mathf.Sin(local * Mathf.PI * 2f * 420f) * Mathf.Exp(-local * 43f) * 0.45f;
        return (noise * 0.30f + tone + low) * volume;
    }
}
