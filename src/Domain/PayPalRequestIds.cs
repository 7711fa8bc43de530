using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.PayPal.Domain;

/// <summary>
/// Correlation ids for PayPal mutations.
///
/// Where the caller has a stable reference the id is derived deterministically from it, so a
/// retry (or a re-initiation after a lost response) can never mint a new, conflicting create.
/// </summary>
internal static class PayPalRequestIds
{
    public const string OrderPrefix = "order";

    public const string CapturePrefix = "capture";

    public const string RefundPrefix = "refund";

    public const string VaultChargePrefix = "vault-charge";

    public const string PaymentTokenPrefix = "vault-token";

    public const string SetupTokenPrefix = "vault-setup";

    /// <summary>
    /// For keeps a namespaced id raw only up to this length; longer ones hash the reference.
    /// </summary>
    private const int MaxLength = 108;

    /// <summary>
    /// Joins every hashed field. Changing it, or the order or the "name=", "country=", "vault=" and
    /// "item=" tags below, changes the id of every existing order, so an in-flight retry would no
    /// longer replay its first attempt.
    /// </summary>
    private const char FieldSeparator = '\n';

    /// <summary>
    /// The correlation id for creating an order. Derived from every field the order carries, so a
    /// genuinely different order can never replay a previous attempt's unrelated response — and,
    /// because the invoice number identifies the invoice, a stale order for a superseded invoice
    /// carries a different id.
    ///
    /// Optional extras are folded in only when present, so the no-optionals id depends only on the
    /// required fields.
    /// </summary>
    /// <param name="orderNumber">The invoice number — the host's stable reference.</param>
    /// <param name="amountMinor">The amount in minor units.</param>
    /// <param name="currencyAlpha">The ALPHA currency code.</param>
    /// <param name="returnUrl">The return URL.</param>
    /// <param name="payerEmail">Optional contact email — folded in only when present, so a different
    /// email yields a different id.</param>
    /// <param name="payerName">Optional billing contact name — given then surname are folded in (a
    /// namespaced, newline-separated suffix) only when the name parses; omitted, the no-name id is
    /// unchanged.</param>
    /// <param name="billingCountry">Optional billing country — folded in (as its own namespaced,
    /// newline-separated suffix) only when well-formed; omitted, the no-country id stays
    /// byte-identical.</param>
    /// <param name="items">Optional line items — each folded in as an unambiguously-framed
    /// name+quantity+amount (length-prefixed name, decimal fields, separator-joined suffix), so the
    /// itemised shape keys the id and an itemised order never shares one with a header-only attempt.</param>
    /// <param name="vaultCustomerId">
    /// The vault-customer id. The id keys the Orders Vault, so a request carrying one must never
    /// replay a no-vault (or a different-key) response.
    /// </param>
    public static string ForOrder(
        string orderNumber,
        long amountMinor,
        string currencyAlpha,
        string returnUrl,
        string? payerEmail = null,
        string? payerName = null,
        string? billingCountry = null,
        IReadOnlyList<PayPalOrderItem>? items = null,
        string? vaultCustomerId = null)
    {
        // The hash input starts with the order number, amount, currency, and return URL, each on
        // its own line. Each order-line item is then folded in as its own unambiguously-framed
        // input: a length-prefixed (namespaced) name then the decimal quantity and amount each on
        // their own line. A newline inside a name can't forge a second item, so two distinct
        // itemised attempts can never share an id — while no item means no suffix.
        var material = string.Join(
            FieldSeparator,
            orderNumber,
            amountMinor.ToString(CultureInfo.InvariantCulture),
            currencyAlpha,
            returnUrl);

        // The payer email is an input only when present, folded in as its own newline-separated
        // suffix; an absent email contributes nothing.
        var cleanEmail = PayPalPayerEmail.Clean(payerEmail);
        // Only the value Clean returns is hashed, so two raw emails that clean to the same text
        // share an id.
        if (cleanEmail is not null)
        {
            material = $"{material}{FieldSeparator}{cleanEmail}";
        }

        // The payer name is a further optional input, folded in as its own namespaced,
        // newline-separated suffix (given then surname). An absent name contributes nothing.
        var name = PayPalPayerName.Parse(payerName);
        if (name is not null)
        {
            material = $"{material}{FieldSeparator}name={name.GivenName}{FieldSeparator}{name.Surname}";
        }

        // The billing country is a further optional input, folded in as its own namespaced,
        // newline-separated suffix. An absent (or malformed) country contributes nothing.
        var country = PayPalBillingCountry.Clean(billingCountry);
        if (country is not null)
        {
            material = $"{material}{FieldSeparator}country={country}";
        }

        // The vault-customer id is a further optional input, folded in as its own namespaced
        // suffix when present. A vault request keys PayPal's Orders Vault on it, so it must appear
        // in the hash — a request carrying one must never replay a no-vault (or a
        // different-customer) response. Absent, it contributes nothing.
        if (vaultCustomerId is not null)
        {
            // Not checked here: an empty string still appends "vault=", so it keys differently
            // from null.
            material = $"{material}{FieldSeparator}vault={vaultCustomerId}";
        }

        // A null list hashes like an empty one, with no item suffix at all.
        foreach (var item in items ?? [])
        {
            // The length prefix counts UTF-16 chars, so a name holding a newline can't be read as
            // the start of the next field. Items keep list order, so reordering them yields a
            // different id.
            material = $"{material}{FieldSeparator}item={item.Name.Length}:{item.Name}{FieldSeparator}{item.Quantity}{FieldSeparator}{item.UnitAmountMinor}";
        }

        // Always "hostpanel-order-" plus 64 hex characters, 80 in all, whatever the input length.
        return "hostpanel-order-" + Digest(material);
    }

    /// <summary>
    /// The correlation id for a vault-paying order, keyed on the caller's idempotency key — so a
    /// retry of the same attempt adopts the same order. Namespaced
    /// (<c>hostpanel-vault-charge-</c>) and hashed.
    /// </summary>
    /// <param name="idempotencyKey">The caller's idempotency key.</param>
    /// <exception cref="ArgumentException">When the key is missing.</exception>
    public static string ForVaultCharge(string idempotencyKey)
    {
        // Null, empty or whitespace keys throw rather than all hashing to one shared id.
        ArgumentException.ThrowIfNullOrWhiteSpace(idempotencyKey);

        return "hostpanel-vault-charge-" + Digest(idempotencyKey);
    }

    /// <summary>
    /// The correlation id for vaulting a setup token into a reusable payment token, keyed on the
    /// setup token id — so a retry of the same approved setup token asks for the same payment token.
    /// Namespaced (<c>hostpanel-vault-token-</c>) and hashed; the id is never sent raw.
    /// </summary>
    /// <param name="setupTokenId">The setup token PayPal assigned.</param>
    /// <exception cref="ArgumentException">When the id is missing.</exception>
    public static string ForPaymentToken(string setupTokenId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(setupTokenId);

        return "hostpanel-vault-token-" + Digest(setupTokenId);
    }

    /// <summary>
    /// A fresh, random correlation id for a vault setup-token mutation.
    /// </summary>
    public static string ForSetupToken()
        => For(SetupTokenPrefix, Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture));

    /// <summary>
    /// The correlation id for capturing an approved order. Namespaced and, when too long, hashed:
    /// the order id is already unique per attempt, so two initiations can never share a capture id.
    /// </summary>
    /// <param name="orderId">The PayPal order id.</param>
    public static string ForCapture(string orderId) => For(CapturePrefix, orderId);

    /// <summary>
    /// A fresh, random correlation id for refunding.
    /// </summary>
    public static string ForRefund() => For(RefundPrefix, Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture));

    /// <summary>
    /// The correlation id for refunding toward a <b>known</b> refund — a specific prior attempt
    /// whose outcome is unknown. Derived from the refund id, so re-issuing that exact refund
    /// replays PayPal's idempotent response instead of drawing a fresh id that would create a
    /// second refund while the first is still pending.
    /// </summary>
    /// <param name="refundId">The PayPal refund id.</param>
    /// <exception cref="ArgumentException">When the id is missing.</exception>
    public static string ForRefund(string refundId)
    {
        // A blank id throws, so retries can't collapse onto one id derived from nothing.
        ArgumentException.ThrowIfNullOrWhiteSpace(refundId);

        return For(RefundPrefix, refundId);
    }

    private static string For(string prefix, string reference)
    {
        // Example: an order id of 17 characters after "hostpanel-capture-" (18) gives 35, sent
        // raw. The capture namespace leaves 90 reference characters before hashing and refund
        // leaves 91; a 32-character "N" GUID never reaches the limit.
        var plain = $"hostpanel-{prefix}-{reference}";

        return plain.Length <= MaxLength
            ? plain
            : $"hostpanel-{prefix}-{Digest(reference)}";
    }

    /// <summary>
    /// SHA-256 over UTF-8 in lowercase hex: always 64 characters, so equal text always maps to the
    /// same id.
    /// </summary>
    private static string Digest(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
