// Stand-in for UnityEngine's audio: AudioClip, AudioSource (a play prints "[sound] ..."), listener and filters.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;
namespace UnityEngine;

public enum AudioRolloffMode { Logarithmic, Linear, Custom }
public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }

public sealed class AudioClip : Object
{
    float[] m_Data = new float[0];
    int m_Samples, m_Channels = 1, m_Frequency = 44100;
    public int samples => m_Samples;
    public int channels => m_Channels;
    public int frequency => m_Frequency;
    public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;
    public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
    {
        if (channels <= 0 || frequency <= 0 || lengthSamples <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
        return new AudioClip { name = name, m_Samples = lengthSamples, m_Channels = channels, m_Frequency = frequency, m_Data = new float[lengthSamples * channels] };
    }
    public bool SetData(float[] data, int offsetSamples)
    {
        var start = offsetSamples * m_Channels;
        Array.Copy(data, 0, m_Data, start, Math.Min(data.Length, m_Data.Length - start));
        return true;
    }
    public bool GetData(float[] data, int offsetSamples)
    {
        var start = offsetSamples * m_Channels;
        Array.Copy(m_Data, start, data, 0, Math.Min(data.Length, m_Data.Length - start));
        return true;
    }
}

public class AudioBehaviour : Behaviour { }

public class AudioListener : AudioBehaviour
{
    public static float volume { get; set; } = 1f;
    /// <summary>
    /// These two static values are only stored in this stub and change no source, unlike Unity,
    /// where pause halts all audio and volume scales it.
    /// </summary>
    public static bool pause { get; set; }
}

public sealed class AudioLowPassFilter : Behaviour
{
    public float cutoffFrequency = 5000f, lowpassResonanceQ = 1f;
}

/// <summary>A play prints "[sound] clip at (x, y, z)" and lasts the clip's length over |pitch| in game time unless it loops.</summary>
public sealed class AudioSource : AudioBehaviour, IEngineTick
{
    public AudioClip clip;
    public AudioMixerGroup outputAudioMixerGroup;
    public float volume = 1f, pitch = 1f, spatialBlend, spread, dopplerLevel = 1f, minDistance = 1f, maxDistance = 500f;
    public bool loop, playOnAwake = true, mute, bypassEffects, bypassReverbZones;
    public int priority = 128;
    public AudioRolloffMode rolloffMode;
    [NonSerialized] bool m_Playing, m_Paused;
    [NonSerialized] float m_Time;
    [NonSerialized] List<float> m_OneShots = new();
    public bool isPlaying => m_Playing && !m_Paused;
    public float time { get => m_Time; set => m_Time = value; }
    void Print(AudioClip c) => EngineHost.Output($"[sound] {c.name} at {transform.position}");
    public void Play()
    {
        if (!m_Live) { Debug.LogWarning("Can not play a disabled audio source"); return; }
        if (clip == null) return;
        Print(clip);
        m_Playing = true;
        m_Paused = false;
        m_Time = 0f;
    }
    public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
    public void PlayOneShot(AudioClip clip, float volumeScale)
    {
        if (clip == null) { Debug.LogError("PlayOneShot was called with a null AudioClip."); return; }
        if (!m_Live) { Debug.LogWarning("Can not play a disabled audio source"); return; }
        Print(clip);
        m_OneShots.Add(clip.length);
    }
    public void Stop() { m_Playing = m_Paused = false; m_Time = 0f; m_OneShots.Clear(); }
    public void Pause() => m_Paused = true;
    public void UnPause() => m_Paused = false;
    public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => PlayClipAtPoint(clip, position, 1f);
    public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
    {
        var go = new GameObject("One shot audio");
        go.transform.position = position;
        var source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.spatialBlend = 1f;
        source.volume = volume;
        source.Play();
        Destroy(go, clip.length);
    }
    internal override void OnLive(bool on)
    {
        if (on && playOnAwake && clip != null) Play();
        if (!on) Stop();
    }
    void IEngineTick.EngineTick(bool beforeUpdate)
    {
        if (beforeUpdate) return;
        // Playback runs on scaled game time here, so a timeScale of 0 freezes it, unlike Unity,
        // whose audio keeps playing regardless of timeScale.
        var dt = Time.deltaTime * Mathf.Abs(pitch);
        for (var i = m_OneShots.Count - 1; i >= 0; i--) if ((m_OneShots[i] -= dt) <= 0f) m_OneShots.RemoveAt(i);
        if (!m_Playing || m_Paused || clip == null) return;
        m_Time += dt;
        if (m_Time < clip.length) return;
        if (loop && clip.length > 0f) m_Time %= clip.length;
        else { m_Playing = false; m_Time = 0f; }
    }
}
