namespace Renrelia.Hostpanel.Plugins.PayPal.Domain;

/// <summary>
/// Parsing for PayPal's enumerated wire values.
///
/// PayPal names many of its enumerated values in SCREAMING_SNAKE_CASE (
/// <c>PAYER_ACTION_REQUIRED</c>,
/// <c>PAYMENT_SOURCE_NOT_VERIFIED</c>,
/// <c>PAYEE_BLOCKED_TRANSACTION</c>,
/// <c>PENDING_APPROVAL</c>), while the enum members are PascalCase, so
/// <see cref="Enum.TryParse{TEnum}(string?,bool,out TEnum)"/> alone does not match them.
///
/// The parser strips the underscores, delegates to the framework, and rejects undefined and
/// non-letter values — so the parsed member, not the raw text, is what the caller receives.
/// </summary>
internal static class PayPalWire
{
    /// <summary>
    /// Remaps PayPal's enumerated value onto a member of the given enum, ignoring underscores
    /// and case. Unknown tokens map to the caller-supplied <paramref name="unknown"/> value, so a
    /// consumer can never mistake an unrecognised value for a real one.
    /// </summary>
    /// <param name="raw">The wire token; <see langword="null"/> maps to <paramref name="unknown"/>.</param>
    /// <param name="unknown">The value to return for a token with no matching member.</param>
    /// <typeparam name="TEnum">The domain enum to remap onto.</typeparam>
    public static TEnum Parse<TEnum>(string? raw, TEnum unknown)
        where TEnum : struct, Enum
    {
        if (string.IsNullOrEmpty(raw))
        {
            return unknown;
        }

        // For example, "PAYER_ACTION_REQUIRED" becomes "PAYERACTIONREQUIRED" and matches
        // PayerActionRequired ignoring case; where the underscores sat is not checked.
        var letters = raw.Replace("_", string.Empty, StringComparison.Ordinal);
        // Letters only: Enum.TryParse would otherwise accept numeric text such as "3" or
        // comma-separated lists, yielding a member PayPal never named.
        if (letters.Length == 0 || !letters.All(static c => char.IsAsciiLetter(c)))
        {
            return unknown;
        }

        // IsDefined still rejects a parse result that is not a single declared member.
        return Enum.TryParse<TEnum>(letters, ignoreCase: true, out var parsed) && Enum.IsDefined(parsed)
            ? parsed
            : unknown;
    }
}
