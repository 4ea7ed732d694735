// Stand-in for UnityEngine.Localization: locales and localized strings.
using System;
using System.Collections.Generic;
namespace UnityEngine.Localization;

public struct LocaleIdentifier
{
    public LocaleIdentifier(string code) => Code = code;
    public string Code { get; }
    public System.Globalization.CultureInfo CultureInfo => new(Code);
    public override string ToString() => Code;
}
public class Locale : ScriptableObject
{
    public LocaleIdentifier Identifier { get; set; }
    public string LocaleName { get; set; }
    public static Locale CreateLocale(string code)
    {
        var locale = CreateInstance<Locale>();
        locale.Identifier = new LocaleIdentifier(code);
        locale.name = locale.LocaleName = code;
        return locale;
    }
}

/// <summary>Its texts by locale code are kept here (stand-in-only), where Unity keeps them in string tables.</summary>
[Serializable]
public class LocalizedString
{
    public string TableReference, TableEntryReference;
    /// <summary>Stand-in-only: text per locale code ("en", "ru").</summary>
    public Dictionary<string, string> values = new();
    public LocalizedString() { }
    public LocalizedString(string tableReference, string entryReference) { TableReference = tableReference; TableEntryReference = entryReference; }
    /// <summary>
    /// IsEmpty here means there are no texts, unlike Unity, where it means that the table or entry
    /// reference is unset.
    /// </summary>
    public bool IsEmpty => values.Count == 0;
    public string GetLocalizedString()
    {
        var code = Settings.LocalizationSettings.SelectedLocale?.Identifier.Code ?? "en";
        return values.TryGetValue(code, out var text) || values.TryGetValue("en", out text) ? text : $"No translation found for '{TableEntryReference}' in {TableReference}";
    }
    public override string ToString() => GetLocalizedString();
}
