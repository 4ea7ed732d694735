// Stand-in for the game's managers: run, stats, game mode, director, level generator, menu, audio and sounds.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public class Level : ScriptableObject
{
    public string NarrativeName;
    public List<LevelValuables> ValuablePresets = new List<LevelValuables>();
}

public class LevelValuables : ScriptableObject
{
    public List<PrefabRef> tiny = new List<PrefabRef>();
    public List<PrefabRef> small = new List<PrefabRef>();
    public List<PrefabRef> medium = new List<PrefabRef>();
    public List<PrefabRef> big = new List<PrefabRef>();
    public List<PrefabRef> wide = new List<PrefabRef>();
    public List<PrefabRef> tall = new List<PrefabRef>();
    public List<PrefabRef> veryTall = new List<PrefabRef>();

    public List<PrefabRef> For(ValuableVolume.Type type) => type switch
    {
        ValuableVolume.Type.Tiny => tiny,
        ValuableVolume.Type.Small => small,
        ValuableVolume.Type.Medium => medium,
        ValuableVolume.Type.Big => big,
        ValuableVolume.Type.Wide => wide,
        ValuableVolume.Type.Tall => tall,
        _ => veryTall,
    };
}

// A prefab known by its resource path (Resources or the network prefab pool).
[System.Serializable]
public class PrefabRef
{
    public string PrefabName;
    public string ResourcePath;
    public PrefabRef(string prefabName, string resourcePath)
    {
        PrefabName = prefabName;
        ResourcePath = resourcePath;
    }
    public GameObject Prefab
    {
        get
        {
            var prefab = Resources.Load<GameObject>(ResourcePath);
            if (prefab == null && Photon.Pun.PhotonNetwork.PrefabPool is Photon.Pun.DefaultPool pool)
            {
                pool.ResourceCache.TryGetValue(ResourcePath, out prefab);
            }
            return prefab;
        }
    }
    public bool IsValid() => Prefab != null;
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public int gameMode;

    void Awake() => instance = this;

    public static bool Multiplayer() => instance != null && instance.gameMode == 1;

    public void SetGameMode(int mode) => gameMode = mode;
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public CameraShake CameraShake;
    public CameraShake CameraImpact;

    void Awake() => instance = this;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public List<Level> levels = new List<Level>();
    public Level levelCurrent;
    public Level levelMainMenu;
    public Level levelShop;
    public int levelsCompleted;
    public int loadLevel;
    public bool localSingleplayerTest;

    void Awake() => instance = this;

    // From the main menu, a local test run starts a singleplayer run at levels[loadLevel].
    void Update()
    {
        if (localSingleplayerTest && levelCurrent == levelMainMenu && levels.Count > 0)
        {
            localSingleplayerTest = false;
            HostGame.LoadScene(levels[Mathf.Clamp(loadLevel, 0, levels.Count - 1)]);
        }
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    // Every item the run owns: instance name -> item asset name.
    public Dictionary<string, string> item = new Dictionary<string, string>();
    public Dictionary<string, int> itemStatBattery = new Dictionary<string, int>();
    int _instances;

    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RunStartStats()
    {
        item.Clear();
        itemStatBattery.Clear();
    }

    public string ItemAdd(string itemName)
    {
        var instanceName = itemName + "/" + ++_instances;
        item[instanceName] = itemName;
        itemStatBattery[instanceName] = 100;
        return instanceName;
    }

    public void ItemRemove(string instanceName)
    {
        if (instanceName == null)
        {
            return;
        }
        item.Remove(instanceName);
        itemStatBattery.Remove(instanceName);
    }

    public int GetBatteryLevel(string instanceName) =>
        instanceName != null && itemStatBattery.TryGetValue(instanceName, out var level) ? level : 100;

    public void ItemUpdateStatBattery(string itemName, int batteryLevel, bool sync = true)
    {
        if (itemName != null && item.ContainsKey(itemName))
        {
            itemStatBattery[itemName] = batteryLevel;
        }
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public Level Level;

    void Awake() => Instance = this;
}

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;

    void Awake() => instance = this;
}

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public bool pagePopUpScheduled;

    void Awake() => instance = this;
}

public class MenuPageMain : MonoBehaviour
{
    public static MenuPageMain instance;

    void Awake() => instance = this;

    // The page's buttons are not simulated; mods hook its tick.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
    }
}

public class AudioManager : MonoBehaviour
{
    public enum AudioType { Default, Global, Break }

    public static AudioManager instance;
    public AudioMixerGroup SoundMasterGroup;
    public AudioMixerGroup MusicMasterGroup;
    public AudioMixerGroup TTSGroup;

    void Awake() => instance = this;
}

// A set of clips played as one sound: a random clip, volume and pitch, at a place or on a transform.
[System.Serializable]
public class Sound
{
    public AudioClip[] Sounds;
    public AudioManager.AudioType Type;
    public float Volume = 0.5f;
    public float VolumeRandom = 0.1f;
    public float Pitch = 1f;
    public float PitchRandom = 0.1f;
    public float SpatialBlend = 1f;
    public float FalloffMultiplier = 1f;
    public AudioSource Source;

    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
        => PlayAt(null, position, volumeMultiplier, falloffMultiplier);

    public AudioSource Play(Transform parent, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
        => PlayAt(parent, parent.position, volumeMultiplier, falloffMultiplier);

    AudioSource PlayAt(Transform parent, Vector3 position, float volumeMultiplier, float falloffMultiplier)
    {
        if (Sounds == null || Sounds.Length == 0)
        {
            return null;
        }
        var clip = Sounds[Random.Range(0, Sounds.Length)];
        if (clip == null)
        {
            return null;
        }
        var go = new GameObject("Sound " + clip.name);
        go.transform.position = position;
        if (parent != null)
        {
            go.transform.SetParent(parent, true);
        }
        var source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.volume = (Volume + Random.Range(-VolumeRandom, VolumeRandom)) * volumeMultiplier;
        source.pitch = Pitch + Random.Range(-PitchRandom, PitchRandom);
        source.spatialBlend = SpatialBlend;
        source.maxDistance = 15f * FalloffMultiplier * falloffMultiplier;
        if (AudioManager.instance != null)
        {
            source.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
        }
        source.Play();
        Source = source;
        Object.Destroy(go, clip.length / Mathf.Max(0.05f, source.pitch) + 0.1f);
        return source;
    }
}

// Keeps a sound's low-pass filter open unless the sound is occluded; optionally forces a volume.
[RequireComponent(typeof(AudioLowPassFilter))]
public class AudioLowPassLogic : MonoBehaviour
{
    public bool ForceStart;
    public bool AlwaysActive;
    public bool HasCustomVolume;
    public float CustomVolume = 1f;
    public float LowPassMin = 1500f;
    public float LowPassMax = 22000f;
    public bool LowPass;
    AudioSource _source;
    AudioLowPassFilter _filter;

    void Start()
    {
        _source = GetComponent<AudioSource>();
        _filter = GetComponent<AudioLowPassFilter>();
        if (HasCustomVolume && _source != null)
        {
            _source.volume = CustomVolume;
        }
    }

    void Update()
    {
        if (_filter == null || !AlwaysActive && !ForceStart && (_source == null || !_source.isPlaying))
        {
            return;
        }
        _filter.cutoffFrequency = LowPass ? LowPassMin : LowPassMax;
    }
}
