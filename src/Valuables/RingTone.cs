using UnityEngine;

namespace BuckshotRoulette.Valuables;

/// <summary>
/// Двухтональная пищалка входящего звонка: классический телефонный «рингбэк»
/// (440+480 Гц прерывисто).
/// </summary>
internal static class RingTone
{
    private const int SampleRate = 44100;
    private const float Seconds = 2.4f;   // один цикл: 0.8 сек сигнал, 0.4 сек пауза, два повтора

    public static AudioClip Create()
    {
        // 44100 × 2.4 = 105840 mono samples, which is two 1.2 s cycles.
        const int count = (int)(SampleRate * Seconds);
        var samples = new float[count];
        for (var i = 0; i < count; i++)
        {
            var t = i / (float)SampleRate;
            var phase = t % (0.8f + 0.4f);
            // Samples in the 0.4 s pause are left at zero.
            if (phase > 0.8f) continue;

            // Плавный вход и выход каждой посылки, без щелчков на краях пауз
            var envelope = Mathf.Clamp01(phase / 0.02f) * Mathf.Clamp01((0.8f - phase) / 0.02f);
            // Звонок дребезжит с частотой 20 Гц
            var ring = 0.5f + 0.5f * Mathf.Sign(Mathf.Sin(t * 2f * Mathf.PI * 20f));
            var tone = Mathf.Sin(t * 2f * Mathf.PI * 440f) + Mathf.Sin(t * 2f * Mathf.PI * 480f);
            // The two sines sum to at most 2. 2 × 0.4 gives a peak of 0.8, so the clip stays
            // within ±1. The rattle switches the gain between 0.35 and 1.
            samples[i] = 0.4f * envelope * (0.35f + 0.65f * ring) * tone;
        }

        var clip = AudioClip.Create("BuckshotRoulette Ring", count, 1, SampleRate, false);
        clip.SetData(samples, 0);
        return clip;
    }
}
