namespace Renrelia.Hostpanel.Plugins.PayPal.Infrastructure.Dtos;

using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.PayPal.Domain;

/// <summary>
/// A capture as PayPal writes it, inside an order's purchase unit or from
/// <c>GET /v2/payments/captures/{id}</c>.
/// </summary>
internal sealed record PayPalCaptureWire(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("amount")] PayPalMoneyWire? Amount = null,
    [property: JsonPropertyName("status_details")] PayPalStatusDetailsWire? StatusDetails = null,
    [property: JsonPropertyName("supplementary_data")] PayPalSupplementaryDataWire? SupplementaryData = null)
{
    /// <summary>
    /// A missing amount leaves currency and value null, which the mapper then holds as pending.
    /// The order id is only there when PayPal names it under related_ids.
    /// </summary>
    public PayPalCapture ToDomain() => new(
        Id,
        Status,
        Amount?.CurrencyCode!,
        Amount?.Value!,
        StatusDetails?.Reason,
        SupplementaryData?.RelatedIds?.OrderId);
}
