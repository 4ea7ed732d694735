// Stand-in for UnityEngine.Audio's mixer and mixer groups.
using System.Collections.Generic;
namespace UnityEngine.Audio;

public class AudioMixer : Object
{
    Dictionary<string, float> m_Floats = new();
    public AudioMixerGroup outputAudioMixerGroup;
    /// <summary>Stand-in-only: the game makes its mixer.</summary>
    public AudioMixer(string name = "Mixer") => this.name = name;
    public bool SetFloat(string name, float value) { m_Floats[name] = value; return true; }
    public bool GetFloat(string name, out float value) => m_Floats.TryGetValue(name, out value);
    public bool ClearFloat(string name) => m_Floats.Remove(name);
}
public class AudioMixerGroup : Object
{
    public AudioMixer audioMixer { get; }
    /// <summary>Stand-in-only: the game makes its mixer groups.</summary>
    public AudioMixerGroup(string name = "Master", AudioMixer mixer = null) { this.name = name; audioMixer = mixer; }
}
