using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.PayPal.Domain;

/// <summary>
/// Derives the PayPal vault-customer id a reusable payment token is keyed to.
///
/// PayPal's <c>vault.customer.id</c> accepts UUID, ^[0-9]{6,20}$, or
/// ^[a-zA-Z0-9_-]{1,22}$
/// (<c>https://developer.paypal.com/docs/api/orders/v2/#definition-customer_vault_request</c>) —
/// so the id is a lowercase, namespaced <c>hp</c> prefix plus the leading 80 bits of a SHA-256
/// over a caller-supplied stable reference, a deterministic 22-character identifier. Hashed,
/// never the raw reference, so the same reference always yields the same id (the customer id
/// the setup-token vault transaction and every later off-session order must agree on).
/// </summary>
internal static class PayPalVaultCustomerIds
{
    private const string Prefix = "hp";

    private const int MaxLength = 22;

    // 80 bits — 20 hex characters. PayPal caps the vault-customer id at 22 characters, so this is
    // the entropy that fits alongside the namespace prefix.
    private const int DigestLength = 20;

    /// <summary>
    /// The vault-customer id for a merchant-chosen client reference.
    /// </summary>
    /// <param name="clientReference">
    /// A stable non-empty reference for the owning account — the host's account id — so the id
    /// is dissociated from merchant credentials but stable for that account.
    /// </param>
    /// <exception cref="ArgumentException">When the clientReference is missing or whitespace.</exception>
    public static string For(string clientReference)
    {
        // Blank references throw, so distinct accounts can't collapse onto one customer id.
        ArgumentException.ThrowIfNullOrWhiteSpace(clientReference);

        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(clientReference))).ToLowerInvariant();

        // "hp" plus 20 lowercase hex characters is exactly 22, fitting PayPal's short-id pattern
        // and passing IsValid. Changing Prefix or DigestLength changes every derived id, so stored
        // tokens would no longer match the customer later orders send.
        return Prefix + digest[..DigestLength];
    }

    /// <summary>
    /// Whether a previously persisted vault-customer id is structurally valid — anything that does
    /// not fit PayPal's short-id shape is rejected.
    /// </summary>
    /// <param name="customerId">A candidate vault-customer id; <see langword="null"/> is rejected.</param>
    public static bool IsValid(string? customerId)
        => customerId is { Length: > 0 and <= MaxLength }
           && customerId.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
}
