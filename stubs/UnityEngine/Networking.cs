// Stand-in for UnityEngine.Networking: file:// downloads, with Ogg Vorbis decoded by NVorbis.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace UnityEngine.Networking;

public class UnityWebRequestAsyncOperation : AsyncOperation
{
    public UnityWebRequest webRequest { get; internal set; }
}

public abstract class DownloadHandler : IDisposable
{
    internal byte[] m_Data;
    public byte[] data => m_Data;
    public string text => m_Data != null ? System.Text.Encoding.UTF8.GetString(m_Data) : null;
    public bool isDone { get; internal set; }
    public string error { get; internal set; }
    /// <summary>Takes the downloaded file; returns an error message or null.</summary>
    internal virtual string Receive(string path) { m_Data = File.ReadAllBytes(path); return null; }
    public void Dispose() { }
}

public sealed class DownloadHandlerAudioClip : DownloadHandler
{
    readonly AudioType m_Type;
    AudioClip m_Clip;
    public DownloadHandlerAudioClip(string url, AudioType audioType) => m_Type = audioType;
    public AudioClip audioClip => m_Clip;
    public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.m_Clip;
    internal override string Receive(string path)
    {
        // Only Ogg Vorbis is decoded here, and every other type, WAV included, ends as
        // DataProcessingError. Unity decodes WAV, MP3 and other types.
        if (m_Type != AudioType.OGGVORBIS) return "Unsupported audio type " + m_Type;
        try
        {
            using var reader = new NVorbis.VorbisReader(path);
            var samples = new List<float>();
            var buffer = new float[4096 * reader.Channels];
            int n;
            while ((n = reader.ReadSamples(buffer, 0, buffer.Length)) > 0) samples.AddRange(buffer.Take(n));
            m_Clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), samples.Count / reader.Channels, reader.Channels, reader.SampleRate, false);
            m_Clip.SetData(samples.ToArray(), 0);
            return null;
        }
        catch (Exception e) { return "Failed to decode audio: " + e.Message; }
    }
}

/// <summary>Reads file:// URLs; the request completes within SendWebRequest.</summary>
public class UnityWebRequest : IDisposable
{
    public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
    public const string kHttpVerbGET = "GET";
    public string url { get; set; }
    public string method { get; set; } = kHttpVerbGET;
    public DownloadHandler downloadHandler { get; set; }
    public Result result { get; private set; } = Result.InProgress;
    public string error { get; private set; }
    public bool isDone { get; private set; }
    public long responseCode { get; private set; }
    public UnityWebRequest(string url, string method = kHttpVerbGET) { this.url = url; this.method = method; }
    public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, object uploadHandler) : this(url, method) => this.downloadHandler = downloadHandler;
    public UnityWebRequestAsyncOperation SendWebRequest()
    {
        var op = new UnityWebRequestAsyncOperation { webRequest = this };
        string path = null;
        // Only file: URLs are read here, and any other URL, http or https included, ends as
        // ConnectionError with no network access. Unity sends such requests.
        if (url != null && url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            var rest = Uri.UnescapeDataString(url.Substring(5)).TrimStart('/');
            path = rest.Length > 1 && rest[1] == ':' ? rest : "/" + rest;
        }
        if (path == null || !File.Exists(path)) { result = Result.ConnectionError; error = "Cannot connect to destination host"; }
        else
        {
            responseCode = 200;
            error = downloadHandler?.Receive(path);
            result = error == null ? Result.Success : Result.DataProcessingError;
            if (downloadHandler != null) { downloadHandler.isDone = true; downloadHandler.error = error; }
        }
        isDone = true;
        op.Complete();
        return op;
    }
    public void Dispose() => downloadHandler?.Dispose();
}

public static class UnityWebRequestMultimedia
{
    public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
}
