namespace Renrelia.Hostpanel.Plugins.PayPal.Domain;

/// <summary>
/// The platform's language codes mapped to the <c>locale</c> PayPal renders — PayPal
/// uses ISO 3166-1 alpha-2 region tags, not bare languages, and refuses anything else.
/// Unlisted languages resolve to nothing so the locale stays the buyer's own
/// <c>Accept-Language</c>.
/// </summary>
internal static class PayPalLocales
{
    /// <summary>
    /// Keys are bare language codes compared case-insensitively, so "EN" resolves like "en". A
    /// regional tag such as "en-GB" finds no key and yields null.
    /// </summary>
    private static readonly Dictionary<string, string> ByLanguage = new(StringComparer.OrdinalIgnoreCase)
    {
        ["cs"] = "cs-CZ",
        ["da"] = "da-DK",
        ["de"] = "de-DE",
        ["en"] = "en-US",
        ["es"] = "es-ES",
        ["fr"] = "fr-FR",
        ["it"] = "it-IT",
        ["ja"] = "ja-JP",
        ["nl"] = "nl-NL",
        ["pl"] = "pl-PL",
        ["pt"] = "pt-PT",
        ["ru"] = "ru-RU",
        ["sv"] = "sv-SE",
        ["tr"] = "tr-TR",
        ["zh"] = "zh-CN"
    };

    /// <summary>The PayPal locale for a language code, or <c>null</c> when it is unmapped.</summary>
    public static string? Resolve(string? language) => language is not null && ByLanguage.TryGetValue(language, out var locale)
        ? locale
        : null;
}
