/*
 * Turns a display name into text for speech synthesis. It strips angle-bracket markup, swaps known
 * names for spellings with stress marks, and prepends a Russian or English "nearby" prefix. The
 * language is chosen by whether any Cyrillic character is present.
 */
namespace BuckshotRoulette.Logic;

using System.Text.RegularExpressions;

/// <summary>Чистит имя и расставляет ударения перед тем, как его зачитает робот.</summary>
public static class PhoneSpeech
{
    /// <summary>
    /// Removes anything from "&lt;" up to the next "&gt;", such as rich-text tags.
    /// </summary>
    static readonly Regex Markup = new("<[^>]*>");
    /// <summary>
    /// Letters plus combining marks, so a word that already carries a combining stress accent still
    /// matches as one word.
    /// </summary>
    static readonly Regex Words = new(@"[\p{L}\p{M}]+");
    /// <summary>
    /// Keys match in any letter case. A word with no entry passes through unchanged.
    /// </summary>
    static readonly Dictionary<string, string> StressedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["дилер"] = "Ди́лер", ["охотник"] = "Охо́тник", ["тяжеловес"] = "Тяжелове́с", ["рыцарь"] = "Ры́царь",
        ["мантия"] = "Ма́нтия", ["малыш"] = "Малы́ш", ["теневой"] = "Тенево́й", ["ребенок"] = "Ребёнок", ["голова"] = "Голова́",
        ["мясо"] = "Мя́со", ["клоун"] = "Кло́ун", ["невидимка"] = "Невиди́мка", ["менталист"] = "Ментали́ст",
        ["паразит"] = "Парази́т", ["попрыгун"] = "Попрыгу́н", ["плевун"] = "Плеву́н",
    };

    public static string Prepare(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        var plain = Markup.Replace(name, string.Empty).Trim();
        // Only whole words are replaced, so a name that merely contains a key inside a longer word
        // keeps its spelling.
        return Words.Replace(plain, match => StressedNames.TryGetValue(match.Value, out var stressed) ? stressed : match.Value);
    }

    public static string ForName(string? name)
    {
        var spoken = Prepare(name);
        if (spoken.Length == 0) return string.Empty;
        var russian = false;
        // Any character in the Cyrillic block U+0400–U+04FF picks the Russian prefix.
        foreach (var c in spoken)
            if (c is >= '\u0400' and <= '\u04FF') { russian = true; break; }
        return (russian ? "Ря́дом. " : "Nearby. ") + spoken + ".";
    }
}
