namespace Renrelia.Hostpanel.Plugins.PayPal.Domain;

/// <summary>
/// PayPal's <c>payment_source.paypal.email_address</c> — a single address with nothing
/// trailing, which PayPal enforces, so the client's value is trimmed and refused when
/// anything else rides along with it.
/// </summary>
internal static class PayPalPayerEmail
{
    private const int MaxLength = 254;

    /// <summary>The normalised address, or <c>null</c> when the value is not safe to send.</summary>
    public static string? Clean(string? value)
    {
        var trimmed = value?.Trim();

        // Whitespace remaining after the trim means extra text came with the address. Length above
        // zero rejects empty and all-whitespace values.
        return trimmed is { Length: > 0 and <= MaxLength }
            && trimmed.Contains('@')
            && !trimmed.Any(char.IsWhiteSpace)
                ? trimmed
                : null;
    }
}
