/*
 * Plays the dealer's theme as a looping 3D sound from an AudioSource on his model. The clip is
 * loaded once from an OGG file beside the mod assembly and cached in a static field that every
 * instance shares. OnEnable starts the load on the plugin. Update then assigns the clip and starts
 * playback once the clip exists. Volume and distances are read from Settings once, in Awake.
 */
using System.Collections;
using System.IO;
using BuckshotRoulette.Core;
using UnityEngine;
using UnityEngine.Networking;

namespace BuckshotRoulette.Dealer;

// Тема дилера: зацикленный трек из небольшого источника звука в его модели.
internal sealed class DealerMusic : MonoBehaviour
{
    // Трек лежит рядом со сборкой мода.
    private static string TrackPath => Path.Combine(
        Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Audio", "general.ogg");

    /// <summary>
    /// Shared by all instances and null until a load succeeds. After a failed load it stays null,
    /// so a later OnEnable tries again.
    /// </summary>
    private static AudioClip? _clip;
    /// <summary>
    /// Keeps two instances from starting loads at the same time.
    /// </summary>
    private static bool _loading;

    private AudioSource _source = null!;

    private void Awake()
    {
        _source = gameObject.AddComponent<AudioSource>();
        _source.playOnAwake = false;
        _source.loop = true;
        // The sound is fully 3D, and with linear rolloff it fades to silence at maxDistance.
        _source.spatialBlend = 1f;
        _source.dopplerLevel = 0f;
        _source.rolloffMode = AudioRolloffMode.Linear;
        _source.minDistance = Settings.MusicNearDistance.Value;
        _source.maxDistance = Settings.MusicRadius.Value;
        _source.volume = (float)Settings.MusicVolume.Value;
        if (AudioManager.instance != null)
            _source.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;

        var lowPass = gameObject.AddComponent<AudioLowPassLogic>();
        lowPass.ForceStart = true;
        lowPass.AlwaysActive = true;
    }

    // Загрузку ведёт плагин, чтобы она не оборвалась вместе с этим объектом.
    private void OnEnable()
    {
        if (_clip == null && !_loading)
            Plugin.Instance.StartCoroutine(Load());
    }

    private void Update()
    {
        if (_clip == null)
            return;
        if (_source.clip == null)
            _source.clip = _clip;
        // Checked every frame, so playback resumes whenever the source is not playing.
        if (!_source.isPlaying)
            _source.Play();
    }

    private static IEnumerator Load()
    {
        _loading = true;
        var url = "file:///" + TrackPath.Replace('\\', '/');
        using (var request = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.OGGVORBIS))
        {
            // Waits until the request finishes. The using block disposes the request afterwards.
            yield return request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success)
            {
                Plugin.Log.LogError($"Не удалось загрузить музыку дилера ({TrackPath}): {request.error}");
            }
            else
            {
                _clip = DownloadHandlerAudioClip.GetContent(request);
                _clip.name = "General";
                Plugin.Log.LogInfo(
                    $"Музыка дилера загружена: {_clip.length:F1} с");
            }
        }
        // Reset after both success and failure, so another load can start.
        _loading = false;
    }
}
