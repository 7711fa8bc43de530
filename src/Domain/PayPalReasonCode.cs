namespace Renrelia.Hostpanel.Plugins.PayPal.Domain;

/// <summary>
/// Validates the reason code sent to PayPal on a refund.
///
/// Only codes of 1 to 64 characters made of uppercase ASCII letters, ASCII digits, and
/// underscores are passed on; anything else is dropped. Reserve note text for the visible
/// <c>NoteToPayer</c> field.
/// </summary>
internal static class PayPalReasonCode
{
    private const int MaxLength = 64;

    /// <param name="reason">The candidate reason code; <see langword="null"/> is "none".</param>
    /// <returns>The reason, or <see langword="null"/> when it does not fit PayPal's contract.</returns>
    public static string? Clean(string? reason)
    {
        // An empty or over-long code, or any character outside A–Z, 0–9 and underscore, yields
        // null; lowercase is dropped rather than upper-cased, so "duplicate" is never sent.
        if (reason is null || reason.Length is <= 0 or > MaxLength || !reason.All(IsAllowed))
        {
            return null;
        }

        return reason;
    }

    private static bool IsAllowed(char character)
        => char.IsAsciiLetterUpper(character)
           || char.IsAsciiDigit(character)
           || character == '_';
}
