namespace Renrelia.Hostpanel.Plugins.PayPal.Domain.Webhooks;

/// <summary>
/// One webhook delivery as it needs to cross the verification boundary — the raw request body
/// <em>and</em> PayPal's transmission headers together.
///
/// PayPal's verification cannot work from the body alone: the signature covers headers that are
/// not in it, so dropping any of these would make every delivery look forged.
/// </summary>
/// <param name="AuthAlgo"><c>PAYPAL-AUTH-ALGO</c> — the algorithm PayPal signed with.</param>
/// <param name="CertUrl"><c>PAYPAL-CERT-URL</c> — where the signing certificate is fetched from.</param>
/// <param name="TransmissionId"><c>PAYPAL-TRANSMISSION-ID</c> — one half of the replay proof.</param>
/// <param name="TransmissionSig"><c>PAYPAL-TRANSMISSION-SIG</c> — the signature over the proof plus the body.</param>
/// <param name="TransmissionTime"><c>PAYPAL-TRANSMISSION-TIME</c> — the other half: when PayPal says it sent it.</param>
/// <param name="Body">
/// The raw, byte-exact request body. PayPal signs the exact bytes it sent, so a re-serialised
/// copy — even a minified one — fails verification.
/// </param>
internal sealed record PayPalWebhookDelivery(
    string AuthAlgo,
    string CertUrl,
    string TransmissionId,
    string TransmissionSig,
    string TransmissionTime,
    string Body)
{
    /// <summary>
    /// Replaces the record's default member printing, so ToString and logging of a delivery show
    /// only HasSignatureHeaders and the body length, never header values or body text.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Redacted: the headers and body carry merchant and payer payloads.
        builder.Append("HasSignatureHeaders = ").Append(HasSignatureHeaders).Append(", BodyLength = ").Append(Body.Length);
        return true;
    }

    /// <summary>
    /// Whether the signature headers are all present. <b>Verification must fail closed when this
    /// is <see langword="false"/></b> — an unsigned delivery has no authenticated identity.
    /// </summary>
    public bool HasSignatureHeaders
        => !string.IsNullOrWhiteSpace(AuthAlgo)
           && !string.IsNullOrWhiteSpace(CertUrl)
           && !string.IsNullOrWhiteSpace(TransmissionId)
           && !string.IsNullOrWhiteSpace(TransmissionSig)
           && !string.IsNullOrWhiteSpace(TransmissionTime);

    /// <summary>
    /// Builds a delivery from the presented request, headers matched case-insensitively — they
    /// arrive with whatever casing the transport chose.
    /// </summary>
    /// <param name="headers">The presented request headers.</param>
    /// <param name="body">The raw request body.</param>
    /// <exception cref="ArgumentNullException">When <paramref name="headers"/> or <paramref name="body"/> is <see langword="null"/>.</exception>
    public static PayPalWebhookDelivery FromHeaders(IReadOnlyDictionary<string, string> headers, string body)
    {
        ArgumentNullException.ThrowIfNull(headers);
        ArgumentNullException.ThrowIfNull(body);

        // The copy ignores case, so "paypal-transmission-id" still matches. Input holding two keys
        // that differ only by case makes this constructor throw ArgumentException.
        var map = new Dictionary<string, string>(headers, StringComparer.OrdinalIgnoreCase);

        // A missing header comes back null, and HasSignatureHeaders then reports false. The body
        // is kept as given, never trimmed or re-encoded, since the signature covers its exact
        // bytes.
        return new PayPalWebhookDelivery(
            map.GetValueOrDefault("PAYPAL-AUTH-ALGO"),
            map.GetValueOrDefault("PAYPAL-CERT-URL"),
            map.GetValueOrDefault("PAYPAL-TRANSMISSION-ID"),
            map.GetValueOrDefault("PAYPAL-TRANSMISSION-SIG"),
            map.GetValueOrDefault("PAYPAL-TRANSMISSION-TIME"),
            body);
    }
}
