// Stand-in for the Klattersynth speech asset: speak() renders a buzz per syllable at the base frequency and plays it.
using System.Text.RegularExpressions;
using UnityEngine;

namespace Strobotnik.Klattersynth;

public class SpeechSynth
{
    public enum VoicingSource { natural, impulse, noise }
}

public class Speech : MonoBehaviour
{
    const int SampleRate = 11025;
    static readonly Regex Syllables = new Regex("[aeiouyаеёиоуыэюя]+", RegexOptions.IgnoreCase);
    public int voiceBaseFrequency = 220;
    public int msPerSpeechFrame = 10;
    public float flutter = 10f;
    public float flutterSpeed = 1f;
    public AudioClip lastClip;

    /// <summary>
    /// The synthesized voice here is only a buzz or noise per syllable: bracketsAsPhonemes and
    /// caption have no effect, and the flutter, flutterSpeed and voiceBaseFrequency fields are
    /// never read (the voiceBaseFrequency argument is used instead), whereas Klattersynth uses
    /// these settings to shape its speech.
    /// </summary>
    public void speak(int voiceBaseFrequency, SpeechSynth.VoicingSource voicingSource, string text, bool bracketsAsPhonemes = false, string caption = null)
    {
        var syllables = Mathf.Max(1, Syllables.Matches(text ?? "").Count);
        var frame = Mathf.Max(1, msPerSpeechFrame) * SampleRate / 1000;
        var perSyllable = frame * 12;
        var samples = new float[syllables * perSyllable];
        var random = new System.Random(text?.Length ?? 0);
        for (var i = 0; i < samples.Length; i++)
        {
            var inSyllable = i % perSyllable;
            if (inSyllable > perSyllable * 3 / 4)
            {
                continue;
            }
            var t = i / (float)SampleRate;
            samples[i] = voicingSource == SpeechSynth.VoicingSource.noise
                ? (float)random.NextDouble() * 0.6f - 0.3f
                : 0.3f * (2f * (t * voiceBaseFrequency % 1f) - 1f);
        }
        lastClip = AudioClip.Create("Speech", samples.Length, 1, SampleRate, false);
        lastClip.SetData(samples, 0);
        var source = GetComponent<AudioSource>();
        if (source != null)
        {
            source.clip = lastClip;
            source.Play();
        }
        EngineHost.Output("[speech] " + text);
    }
}
