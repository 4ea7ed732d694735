// Stand-in for UnityEngine.Localization.Settings: the selected locale.
using System;
namespace UnityEngine.Localization.Settings;

public static class LocalizationSettings
{
    static Locale s_Selected;
    /// <summary>
    /// Until a locale is set this gives null, unlike the Localization package, whose getter picks a
    /// startup locale.
    /// </summary>
    public static Locale SelectedLocale { get => s_Selected; set { s_Selected = value; SelectedLocaleChanged?.Invoke(value); } }
    public static event Action<Locale> SelectedLocaleChanged;
}
