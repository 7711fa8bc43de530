namespace Renrelia.Hostpanel.Plugins.PayPal.Domain;

/// <summary>
/// The safely splittable part of a stored name, for PayPal's own payer fields —
/// what the merchant typed, never a card detail.
/// </summary>
/// <param name="GivenName">The given name, or <c>null</c> for a single-word name.</param>
/// <param name="Surname">The surname.</param>
internal sealed record PayPalPayerName(string? GivenName, string? Surname)
{
    private const int MaxPartLength = 140; // PayPal's own per-field ceiling

    /// <summary>
    /// The name worth sending, or <c>null</c> when it is missing or too long for PayPal
    /// to accept. A bare first name still becomes the surname, so a single-word account
    /// name still reaches PayPal.
    /// </summary>
    public static PayPalPayerName? Parse(string? value)
    {
        // A null separator array splits on any whitespace. Runs of spaces therefore produce no
        // empty parts.
        var parts = value?.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (parts is not { Length: > 0 })
        {
            return null;
        }

        // The last word is the surname and the rest is the given name, so "Ana Maria Silva" gives
        // "Ana Maria" and "Silva". Original spacing inside the given name collapses to single
        // spaces.
        var surname = parts[^1];
        var given = parts.Length > 1 ? string.Join(' ', parts[..^1]) : null;

        // Either part over 140 characters rejects the whole name instead of truncating it.
        return surname.Length <= MaxPartLength && (given is null || given.Length <= MaxPartLength)
            ? new PayPalPayerName(given, surname)
            : null;
    }
}
