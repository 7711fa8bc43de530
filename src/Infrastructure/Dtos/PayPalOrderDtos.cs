using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.PayPal.Domain;

namespace Renrelia.Hostpanel.Plugins.PayPal.Infrastructure.Dtos;

internal sealed record PayPalOrderWire(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("links")] IReadOnlyList<PayPalLinkWire>? Links = null,
    [property: JsonPropertyName("purchase_units")] IReadOnlyList<PayPalPurchaseUnitWire>? PurchaseUnits = null,
    [property: JsonPropertyName("payment_source")] PayPalPaymentSourceWire? PaymentSource = null)
{
    public PayPalOrder ToDomain()
    {
        // Prefers a payer-action link and falls back to an approve link; if Links is null or
        // neither exists, the order's action URL is null.
        var action = Links?.FirstOrDefault(l => l.Rel == "payer-action")
                    ?? Links?.FirstOrDefault(l => l.Rel == "approve");

        // Only the first purchase unit's captures are read; a missing unit, payments object or
        // captures list yields an empty collection rather than null.
        var captures = PurchaseUnits?.FirstOrDefault()?.Payments?.Captures
                       ?? [];

        return new PayPalOrder(
            Id,
            Status,
            action?.Href,
            captures.Select(c => c.ToDomain()).ToList(),
            PaymentSource?.Paypal?.Attributes?.Vault?.ToDomain());
    }
}

internal sealed record PayPalPaymentSourceWire(
    [property: JsonPropertyName("paypal")] PayPalWalletWire? Paypal);

internal sealed record PayPalPaymentsWire(
    [property: JsonPropertyName("captures")] IReadOnlyList<PayPalCaptureWire>? Captures);

/// <summary>
/// TotalPages falls back to 1 when the response omits total_pages.
/// </summary>
internal sealed record PayPalPaymentTokenListWire(
    [property: JsonPropertyName("payment_tokens")] IReadOnlyList<PayPalPaymentTokenWire>? PaymentTokens,
    [property: JsonPropertyName("total_pages")] int TotalPages = 1);

internal sealed record PayPalPaymentTokenWire(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("customer")] PayPalCustomerWire? Customer = null,
    [property: JsonPropertyName("payment_source")] PayPalPaymentSourceWire? PaymentSource = null)
{
    /// <summary>
    /// True only when the token's payment source has a paypal object.
    /// </summary>
    public bool IsPayPalAccount => PaymentSource?.Paypal != null;

    /// <summary>
    /// Customer id is null when the token has no customer.
    /// </summary>
    public PayPalPaymentToken ToDomain() => new(Id, Customer?.Id);
}

internal sealed record PayPalPurchaseUnitWire(
    [property: JsonPropertyName("payments")] PayPalPaymentsWire? Payments);

internal sealed record PayPalRefundWire(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("status")] string Status)
{
    public PayPalRefund ToDomain() => new(Id, Status);
}

internal sealed record PayPalRelatedIdsWire(
    [property: JsonPropertyName("order_id")] string? OrderId);
