namespace Renrelia.Hostpanel.Plugins.PayPal.Domain;

/// <summary>
/// A billing country cleaned for the setup token — trimmed and uppercased,
/// or <see langword="null"/> when it is not a two-letter code.
/// </summary>
/// <remarks>
/// <para>
/// A value that is not exactly two ASCII letters after trimming is
/// dropped rather than sent.
/// </para>
/// </remarks>
internal static class PayPalBillingCountry
{
    private const int CodeLength = 2;

    public static string? Clean(string? value)
    {
        var trimmed = value?.Trim();

        // Null or blank input gives null. " us " becomes "US", while "USA", "U1" or non-ASCII
        // letters give null.
        return trimmed is { Length: CodeLength } && trimmed.All(char.IsAsciiLetter)
            ? trimmed.ToUpperInvariant()
            : null;
    }
}
