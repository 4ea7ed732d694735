using Strobotnik.Klattersynth;
using UnityEngine;

namespace BuckshotRoulette.Valuables;

/// <summary>
/// Синтетический робо-голос телефона через движок Klattersynth:
/// формантный синтез строит звук прямо из текста, без готовых файлов.
/// </summary>
internal static class RobotVoice
{
    /// <summary>
    /// The same base frequency is also passed to speak().
    /// </summary>
    private const int BaseFrequency = 170;

    /// <summary>Сколько секунд живёт рот после начала фразы.</summary>
    private const float MouthLifetime = 14f;

    public static void Speak(Transform at, string phrase)
    {
        if (string.IsNullOrWhiteSpace(phrase)) return;

        // Resolve may rewrite the phrase, so the rewritten text is what gets formatted and spoken.
        var locale = Resolve(ref phrase);
        var speechText = TTSFormatting.GetSpeechText(phrase, locale, TTSFormatting.Reading.NamedAbbreviation);
        if (string.IsNullOrWhiteSpace(speechText)) return;

        var go = new GameObject("BuckshotRoulette TTS Mouth");
        // The object stays inactive while components are added and configured, so their Awake runs
        // only after the fields are set.
        go.SetActive(false);
        go.transform.SetParent(at, false);

        var source = go.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.volume = 1f;
        source.spatialBlend = 0.85f;
        source.dopplerLevel = 0f;
        source.bypassReverbZones = true;
        source.priority = 0;
        source.minDistance = 6f;
        source.maxDistance = 30f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.outputAudioMixerGroup = MixerGroup(); // та же шина, что у префаба TTS

        var lowPass = go.AddComponent<AudioLowPassLogic>();
        // The low-pass logic is forced on with a fixed 0.85 volume.
        lowPass.ForceStart = true;
        lowPass.AlwaysActive = true;
        lowPass.HasCustomVolume = true;
        lowPass.CustomVolume = 0.85f;
        go.GetComponent<AudioLowPassFilter>().cutoffFrequency = 22000f; // фильтр фактически выключен

        var synth = go.AddComponent<Speech>();
        synth.voiceBaseFrequency = BaseFrequency;
        synth.msPerSpeechFrame = 16;
        synth.flutter = 0;

        go.SetActive(true);
        synth.speak(BaseFrequency, SpeechSynth.VoicingSource.natural, speechText, true, phrase);

        // The mouth is destroyed 14 s after it is created. Speech still playing at that point is
        // cut off.
        Object.Destroy(go, MouthLifetime);
    }

    /// <summary>
    /// Any character in U+0400..U+04FF selects ru-RU directly, and the phrase is then left
    /// unchanged. Otherwise the locale is resolved with en-US as the fallback.
    /// </summary>
    private static string Resolve(ref string phrase)
    {
        // Ошибку языка Klattersynth не ловит, объявляем кириллицу и английский заранее
        foreach (var ch in phrase)
            if (ch >= '\u0400' && ch <= '\u04FF') return "ru-RU";
        return TTSPronunciation.ResolveLocale(ref phrase, "en-US");
    }

    private static UnityEngine.Audio.AudioMixerGroup MixerGroup()
    {
        var prefab = Resources.Load<GameObject>("TTS");
        if (prefab != null) return prefab.GetComponent<AudioSource>().outputAudioMixerGroup;

        Plugin.Log.LogWarning("Префаб TTS не найден: голос без микшера");
        // With a null group the source plays through the default output.
        return null;
    }
}
