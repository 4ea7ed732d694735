// Stand-in for the game's text-to-speech helpers: picking a phrase's locale and turning display text into speakable text.
using System.Linq;
using System.Text.RegularExpressions;

public static class TTSPronunciation
{
    static readonly Regex LocaleTag = new Regex(@"^\s*\[([a-z]{2}-[A-Z]{2})\]\s*");

    // A leading [xx-XX] tag names the locale and is removed; Cyrillic text is Russian; otherwise the fallback.
    public static string ResolveLocale(ref string phrase, string fallbackLocale)
    {
        var tag = LocaleTag.Match(phrase ?? "");
        if (tag.Success)
        {
            phrase = phrase.Substring(tag.Length);
            return tag.Groups[1].Value;
        }
        return (phrase ?? "").Any(c => c >= '\u0400' && c <= '\u04FF') ? "ru-RU" : fallbackLocale;
    }
}

public static class TTSFormatting
{
    public enum Reading { Literal, NamedAbbreviation, SpelledAbbreviation }

    static readonly Regex Markup = new Regex("<[^>]*>");
    static readonly Regex Abbreviation = new Regex(@"\b[A-ZА-ЯЁ]{2,5}\b");
    static readonly Regex Spaces = new Regex(@"\s+");

    // Markup is dropped and whitespace collapsed; abbreviations are read letter by letter unless read literally.
    public static string GetSpeechText(string text, string locale, Reading reading)
    {
        var plain = Spaces.Replace(Markup.Replace(text ?? "", " "), " ").Trim();
        if (reading == Reading.Literal)
        {
            return plain;
        }
        var separator = reading == Reading.NamedAbbreviation ? " " : "-";
        return Abbreviation.Replace(plain, m => string.Join(separator, m.Value.ToCharArray()));
    }
}
