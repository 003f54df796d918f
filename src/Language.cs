/*
 * Chooses user-interface text for the language in Selected, with English as the fallback. Callers
 * pass every translation of a string to T, which returns the one for the selected language, or the
 * one for the system's UI culture when no explicit language is set.
 */
namespace BooomKeys.Windows;

internal sealed class Language
{
    public static UiLanguage Selected { get; set; }
    /// <summary>
    /// Any unlisted value, including System, falls back to the name of the current UI culture.
    /// </summary>
    public static string Code => Selected switch
    {
        UiLanguage.Chinese => "zh-CN",
        UiLanguage.English => "en",
        UiLanguage.Japanese => "ja",
        UiLanguage.Korean => "ko",
        UiLanguage.Spanish => "es",
        UiLanguage.French => "fr",
        UiLanguage.German => "de",
        _ => System.Globalization.CultureInfo.CurrentUICulture.Name
    };

    public static string T(string zh, string en, string? ja = null, string? ko = null, string? es = null, string? fr = null, string? de = null)
    {
        var value = Selected switch
        {
            UiLanguage.Chinese => zh,
            UiLanguage.English => en,
            UiLanguage.Japanese => ja,
            UiLanguage.Korean => ko,
            UiLanguage.Spanish => es,
            UiLanguage.French => fr,
            UiLanguage.German => de,
            _ => SystemPick(zh, en, ja, ko, es, fr, de)
        };
        // A missing translation arrives as null or empty, so the English text is used instead. For
        // example, Korean selected with ko omitted returns en.
        return string.IsNullOrEmpty(value) ? en : value;
    }

    private static string SystemPick(string zh, string en, string? ja, string? ko, string? es, string? fr, string? de)
    {
        var value = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant() switch
        {
            "zh" => zh, "ja" => ja, "ko" => ko, "es" => es, "fr" => fr, "de" => de, _ => en
        };
        return string.IsNullOrEmpty(value) ? en : value;
    }

    /// <summary>
    /// Each name is written in its own language so it can be read whatever language is active.
    /// </summary>
    public static string Display(UiLanguage language) => language switch
    {
        UiLanguage.System => "跟随系统 / Follow system",
        UiLanguage.Chinese => "简体中文",
        UiLanguage.English => "English",
        UiLanguage.Japanese => "日本語",
        UiLanguage.Korean => "한국어",
        UiLanguage.Spanish => "Español",
        UiLanguage.French => "Français",
        UiLanguage.German => "Deutsch",
        _ => "English"
    };
}
