/*
 * Replaces a valuable's physics audio with beer-can sounds loaded from WAV files next to the
 * plugin assembly. The clips are decoded once into static fields by a minimal RIFF parser that
 * accepts only 44.1 kHz mono 16-bit PCM. The parser walks the chunks, reads the format and data
 * chunks, and converts the samples to floats for an AudioClip.
 */
using System.IO;
using UnityEngine;

namespace BuckshotRoulette.Valuables;

static class BeerAudio
{
    static AudioClip[]? _hits;
    static AudioClip? _spill;

    public static void Configure(ValuableObject valuable)
    {
        // The clips are loaded on first use and shared by every later Configure call.
        _hits ??= new[] { LoadPcm("beer_hit_1.wav"), LoadPcm("beer_hit_2.wav") };
        _spill ??= LoadPcm("beer_spill.wav");
        // An existing preset is cloned before editing, so the shared original asset is left
        // unmodified.
        var audio = valuable.audioPreset != null ? UnityEngine.Object.Instantiate(valuable.audioPreset)
            : UnityEngine.ScriptableObject.CreateInstance<PhysAudio>();
        audio.name = "Buckshot Beer Aluminum and Spill";
        // The three break tiers share the same hit clips, with volume rising from light to heavy
        // impacts.
        audio.breakLight = Hit(.55f);
        audio.breakMedium = Hit(.7f);
        audio.breakHeavy = Hit(.85f);
        audio.destroy = new Sound { Sounds = new[] { _spill! }, Type = AudioManager.AudioType.Break, Volume = .8f, VolumeRandom = 0f, Pitch = 1f, PitchRandom = .025f };
        valuable.audioPreset = audio;
        valuable.audioPresetPitch = 1f;
    }

    static Sound Hit(float volume) => new()
    {
        Sounds = _hits!, Type = AudioManager.AudioType.Break, Volume = volume,
        VolumeRandom = .04f, Pitch = 1f, PitchRandom = .08f,
    };

    static AudioClip LoadPcm(string name)
    {
        var path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!, "Audio", name);
        using var file = new BinaryReader(File.OpenRead(path));
        string FourCc() => System.Text.Encoding.ASCII.GetString(file.ReadBytes(4));
        if (FourCc() != "RIFF") throw new InvalidDataException("Invalid WAV: " + name);
        file.ReadUInt32(); // file size not needed after bounding the chunks to the stream
        if (FourCc() is not "WAVE") throw new InvalidDataException("Invalid WAV: " + name);
        ushort format = 0, channels = 0, bits = 0;
        int sampleRate = 0;
        byte[]? data = null;
        // Every chunk starts with an 8-byte id and size header. The loop stops when fewer than 8
        // bytes remain.
        while (file.BaseStream.Position + 8 <= file.BaseStream.Length)
        {
            var id = FourCc();
            var size = file.ReadUInt32();
            var next = file.BaseStream.Position + size;
            // A chunk that claims to extend past the end of the file throws instead of being read
            // partially.
            if (next > file.BaseStream.Length) throw new InvalidDataException("Truncated WAV: " + name);
            if (id == "fmt " && size >= 16)
            {
                format = file.ReadUInt16(); channels = file.ReadUInt16();
                sampleRate = file.ReadInt32();
                // The byte rate and block align fields are read only to skip them.
                file.ReadInt32(); file.ReadUInt16(); bits = file.ReadUInt16();
            }
            else if (id == "data") data = file.ReadBytes(checked((int)size));
            // RIFF pads chunks with an odd size by one byte, so the next header starts at next + 1
            // in that case.
            file.BaseStream.Position = next + (size & 1);
        }
        if (format != 1 || channels != 1 || bits != 16 || sampleRate != 44_100 || data == null || data.Length % 2 != 0)
            throw new InvalidDataException("Expected 44.1 kHz mono PCM16: " + name);
        var samples = new float[data.Length / 2];
        // Each pair of bytes is a little-endian signed sample scaled into [-1, 1). A low byte of
        // 0x00 and a high byte of 0x80 give -32768, which becomes -1.0.
        for (var i = 0; i < samples.Length; i++) samples[i] = (short)(data[i * 2] | data[i * 2 + 1] << 8) / 32768f;
        var clip = AudioClip.Create("Buckshot " + name, samples.Length, channels, sampleRate, false);
        clip.SetData(samples, 0);
        return clip;
    }
}
