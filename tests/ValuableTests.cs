/*
 * Host-driven tests for the four valuables, plus a direct check of BeerAudio's WAV loader. Item
 * tests run a script through HostRun.Script and match log lines, or read single members with
 * Field, which searches only the output after a given line. The loader test builds WAV bytes in
 * memory with Wav, writes them into the plugin's Audio folder, calls the private static LoadPcm
 * through reflection and turns the resulting clip or its error message into a short string to
 * compare.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace BuckshotRoulette.Tests;

/// <summary>J3–J8: the four valuables as a player uses them in the host, and BeerAudio's WAV reader.</summary>
public class ValuableTests
{
    /// <summary>The value `show` printed for a member, first after the given line.</summary>
    static string Field(string output, string after, string name) =>
        Regex.Match(output.Substring(output.IndexOf(after, StringComparison.Ordinal)), $@"\b{name}=(.*?)(?=, \w+=|\r?\n)").Groups[1].Value;

    [Fact]
    public void BeerHealsRefillsEnergyMakesDrunkOnceAndDims()
    {
        // Sprinting drains energy first and "hurt 25" sets HP to 75, so the beer's heal and energy
        // change are measured from known values; the second interact checks the beer works only
        // once.
        var output = HostRun.Script("""
            load level
            walk 0 1 3 sprint
            show player
            hurt 25
            spawn "Valuable Beer Can"
            grab "Valuable Beer Can"
            press interact
            press interact
            show player
            show "Post Processing"
            show Mesh
            wait 10.5
            show "Post Processing"
            """);
        Assert.Contains("[ui] Drink beer [E]", output);
        // A single heal line shows the second interact did nothing.
        Assert.Single(Regex.Matches(output, "Beer: HP"));
        // The heal is a tenth of the 100 maximum, 75 to 85.
        Assert.Contains("Beer: HP 75 -> 85 (макс 100)", output);
        Assert.Contains("[sound] Health Pack Use", output);
        Assert.Contains("children: Vision Target, Tumble, Main Camera, Heal Effects(Clone)", output);
        // Energy after the sprint is about 34, so reaching 40 afterwards can only come from the
        // beer.
        Assert.InRange(float.Parse(Field(output, "> walk", "EnergyCurrent")), 33.9f, 34.1f);
        Assert.Equal("40", Field(output, "> press interact", "EnergyCurrent"));
        Assert.Equal("0.82", Field(output, "> press interact", "overridePitch"));
        Assert.Equal("RGBA(0.250, 0.600, 0.100, 1.000)", Field(output, "> show \"Post Processing\"", "vignetteColor"));
        Assert.Contains("_Color RGBA(0.262, 0.035, 0.035, 0.350)", output);
        // After 10.5 s the vignette is back to zero intensity.
        Assert.Equal("0", Field(output, "> wait 10.5", "vignetteIntensity"));

        // The Russian run checks the localised prompt and that using the beer in multiplayer sends
        // UsedRPC to the other players.
        var russian = HostRun.Script("""
            multiplayer 2
            load level
            spawn "Valuable Beer Can"
            grab "Valuable Beer Can"
            press interact
            """, null, "--lang", "ru");
        Assert.Contains("[ui] Выпить пиво [E]", russian);
        Assert.Contains("[rpc] UsedRPC → Others: 1, 1001", russian);
    }

    [Fact]
    public void CigarettesHealATenthOnce()
    {
        var output = HostRun.Script("""
            load level
            hurt 50
            spawn "Valuable Cigarette Pack"
            grab "Valuable Cigarette Pack"
            press interact
            press interact
            """);
        Assert.Contains("[ui] Smoke a cigarette [E]", output);
        Assert.Single(Regex.Matches(output, "Cigarettes: HP"));
        // A tenth of 100 added to 50 gives 60, logged once for two presses.
        Assert.Contains("Cigarettes: HP 50 -> 60 (макс 100)", output);
        Assert.Contains("[sound] Health Pack Use", output);
    }

    [Fact]
    public void MedicineHealsAFifthOrHurtsATenthButNeverBelowOne()
    {
        // From 1 HP every hurt meets the floor, so most runs check it several times.
        var script = "load level\nhurt 99\n";
        // Every spawn adds another object with the same name, so the i-th can is grabbed by its #i
        // suffix.
        for (var i = 1; i <= 12; i++)
        {
            script += $"spawn \"Valuable Expired Medicine\"\ngrab \"Valuable Expired Medicine#{i}\"\npress interact\npress interact\n";
        }

        var uses = Regex.Matches(HostRun.Script(script), @"Medicine: HP (\d+) -> (\d+) \(макс 100\)");
        Assert.Equal(12, uses.Count);
        var hp = 1;
        foreach (Match use in uses)
        {
            Assert.Equal(hp, int.Parse(use.Groups[1].Value));
            hp = int.Parse(use.Groups[2].Value);
            // Each use either heals 20 up to 100 or hurts 10 down to 1; from 1 HP that is 21, or
            // max(1, -9) = 1.
            Assert.Contains(hp, new[] { Math.Min(100, int.Parse(use.Groups[1].Value) + 20), Math.Max(1, int.Parse(use.Groups[1].Value) - 10) });
        }
    }

    [Fact]
    public void BeerCanHitsAndBreaksWithItsOwnSounds()
    {
        var output = HostRun.Script("""
            load level
            spawn "Valuable Beer Can" 0 1 3
            spawn "Valuable Arctic Keycard" 0 1 5
            impact "Valuable Beer Can" "Valuable Arctic Keycard"
            impact "Valuable Beer Can" "Valuable Arctic Keycard"
            impact "Valuable Beer Can" "Valuable Arctic Keycard"
            impact "Valuable Beer Can" "Valuable Arctic Keycard"
            show "Valuable Beer Can"
            """);
        // Captures two-word sound names, so each hit or break sound counts once.
        var sounds = Regex.Matches(output, @"\[sound\] (\S+ \S+) at").Select(m => m.Groups[1].Value).ToList();
        Assert.Equal(4, sounds.Count);
        Assert.All(sounds.Take(3), s => Assert.Matches(@"^Buckshot beer_hit_[12]\.wav$", s));
        Assert.Equal("Buckshot beer_spill.wav", sounds[3]);
        // The fourth impact breaks the can: it plays the spill sound and the object no longer
        // exists.
        Assert.Contains("error: no object Valuable Beer Can", output);
    }

    [Fact]
    public void BurnerPhoneRingsThenNamesTheNearestEnemyOnce()
    {
        var output = HostRun.Script("""
            load level
            spawn "Valuable Burner Phone"
            grab "Valuable Burner Phone"
            wait 3
            drop
            grab "Valuable Burner Phone"
            wait 3
            spawn Animal 0 0 12
            spawn Robe 0 0 6
            spawn "Valuable Burner Phone"
            grab "Valuable Burner Phone#2"
            wait 2.5
            wait 0.5
            """);
        // The first phone rings once across both holds, and the second phone rings once.
        Assert.Equal(2, Regex.Matches(output, @"\[sound\] BuckshotRoulette Ring").Count);
        // Speech comes once per phone; Robe at 6 units is named instead of Animal at 12.
        Assert.Equal(new[] { "No monsters nearby", "Nearby. Robe." }, Regex.Matches(output, @"\[speech\] (.+)").Select(m => m.Groups[1].Value));
        // No speech comes within the first 2.5 s of holding, only in the 0.5 s after.
        Assert.DoesNotContain("[speech]", output.Substring(output.IndexOf("> wait 2.5", StringComparison.Ordinal), output.IndexOf("> wait 0.5", StringComparison.Ordinal) - output.IndexOf("> wait 2.5", StringComparison.Ordinal)));

        var russian = HostRun.Script("""
            multiplayer 2
            load level
            spawn Animal 0 0 6
            spawn "Valuable Burner Phone"
            grab "Valuable Burner Phone"
            wait 3
            """, null, "--lang", "ru");
        // In multiplayer the ring is sent to all players by RPC.
        Assert.Contains("[rpc] RingRPC → All: 0", russian);
        Assert.Contains("[speech] Ря́дом. Зверь.", russian);
    }

    [Fact]
    public void ValuablesSpawnTinyWithTheirValuesAndModels()
    {
        // Expected model name and dollar range for each valuable.
        var valuables = new (string Name, string Model, int Min, int Max)[]
        {
            ("Valuable Beer Can", "beer_can", 500, 1000), ("Valuable Burner Phone", "burner_phone", 500, 1000),
            ("Valuable Cigarette Pack", "cigarette_pack", 200, 500), ("Valuable Expired Medicine", "expired_medicine", 200, 500),
        };
        var script = "load level\n";
        for (var i = 0; i < valuables.Length; i++)
        {
            // Mesh#{i + 1} is taken to be the mesh of the i-th spawned valuable.
            script += $"spawn \"{valuables[i].Name}\" 0 1 3\nshow \"{valuables[i].Name}\"\nshow Mesh#{i + 1}\n";
        }

        var output = HostRun.Script(script, null, "--seed", "3");
        foreach (var v in valuables)
        {
            var shown = $"> show \"{v.Name}\"";
            Assert.Equal("Tiny", Field(output, shown, "volumeType"));
            Assert.InRange(float.Parse(Field(output, shown, "dollarValueOriginal")), v.Min, v.Max);
            Assert.Equal($"{v.Model} (Mesh)", Field(output, shown, "sharedMesh"));
        }
    }

    /// <summary>
    /// LoadPcm is private and static, so it is reached by reflection and invoked with a null
    /// target.
    /// </summary>
    static readonly MethodInfo LoadPcm = typeof(Plugin).Assembly.GetType("BuckshotRoulette.Valuables.BeerAudio")!
        .GetMethod("LoadPcm", BindingFlags.NonPublic | BindingFlags.Static)!;

    /// <summary>A WAV with a fmt chunk of these values and a data chunk declaring dataSize bytes but holding only written.</summary>
    static byte[] Wav(short format, short channels, int rate, short bits, int dataSize, int written)
    {
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        w.Write("RIFF"u8);
        // The RIFF size counts everything after this field: 4 bytes of WAVE, 24 of fmt chunk, 8 of
        // data header and the data.
        w.Write(36 + dataSize);
        w.Write("WAVEfmt "u8);
        w.Write(16);
        w.Write(format);
        w.Write(channels);
        w.Write(rate);
        // Byte rate, e.g. 44100 × 1 × 16 / 8 = 88200 for mono 16-bit.
        w.Write(rate * channels * bits / 8);
        // Block align: 2 bytes per frame for mono 16-bit.
        w.Write((short)(channels * bits / 8));
        w.Write(bits);
        w.Write("data"u8);
        w.Write(dataSize);
        // Only written bytes follow, so a written count below dataSize gives a file cut short of
        // what it declares.
        w.Write(Enumerable.Range(0, written).Select(i => (byte)(i * 37)).ToArray());
        w.Flush();
        return stream.ToArray();
    }

    static string Read(byte[] wav)
    {
        // A fresh name per call keeps concurrent reads from clashing; LoadPcm is given the bare
        // name, which it takes to be in the Audio folder beside the plugin.
        var name = $"test-{Guid.NewGuid():N}.wav";
        var path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!, "Audio", name);
        File.WriteAllBytes(path, wav);
        try
        {
            var clip = (UnityEngine.AudioClip)LoadPcm.Invoke(null, new object[] { name })!;
            return $"{clip.samples} samples, {clip.channels} ch, {clip.frequency} Hz";
        }
        catch (TargetInvocationException e)
        {
            // Reflection wraps the loader's exception, so the inner message is returned with the
            // random name replaced for comparison.
            return e.InnerException!.Message.Replace(name, "NAME");
        }
        finally
        {
            // The file is removed whether the load succeeded or threw.
            File.Delete(path);
        }
    }

    [Fact]
    public void WavReaderTakesOnly441kMonoPcm16AndRefusesCutFiles()
    {
        // 200 bytes of 16-bit mono are 100 samples.
        Assert.Equal("100 samples, 1 ch, 44100 Hz", Read(Wav(1, 1, 44100, 16, 200, 200)));
        Assert.Equal("Expected 44.1 kHz mono PCM16: NAME", Read(Wav(1, 1, 48000, 16, 200, 200)));
        Assert.Equal("Expected 44.1 kHz mono PCM16: NAME", Read(Wav(1, 2, 44100, 16, 200, 200)));
        Assert.Equal("Expected 44.1 kHz mono PCM16: NAME", Read(Wav(1, 1, 44100, 8, 200, 200)));
        Assert.Equal("Expected 44.1 kHz mono PCM16: NAME", Read(Wav(3, 1, 44100, 16, 200, 200)));
        // An odd data size of 201 bytes is refused with the format error.
        Assert.Equal("Expected 44.1 kHz mono PCM16: NAME", Read(Wav(1, 1, 44100, 16, 201, 201)));
        // Declaring 200 bytes but holding 120 is reported as truncated.
        Assert.Equal("Truncated WAV: NAME", Read(Wav(1, 1, 44100, 16, 200, 120)));
        // Cutting at 40 bytes ends right after the "data" tag, before its size, and this gives the
        // format error rather than the truncation error.
        Assert.Equal("Expected 44.1 kHz mono PCM16: NAME", Read(Wav(1, 1, 44100, 16, 200, 200)[..40]));
        var notWave = Wav(1, 1, 44100, 16, 200, 200);
        // Byte 8 begins the WAVE tag, so overwriting it makes the file invalid.
        notWave[8] = (byte)'X';
        Assert.Equal("Invalid WAV: NAME", Read(notWave));
    }
}
