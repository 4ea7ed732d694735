using UnityEngine.Localization.Settings;

namespace BuckshotRoulette.Core;

/// <summary>Picks a text by the game's language, so every label is written once in both.</summary>
internal static class Texts
{
    public static string T(string ru, string en)
    {
        var locale = LocalizationSettings.SelectedLocale;
        return locale != null && locale.Identifier.Code.StartsWith("ru") ? ru : en;
    }
}
