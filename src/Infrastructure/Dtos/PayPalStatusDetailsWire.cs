namespace Renrelia.Hostpanel.Plugins.PayPal.Infrastructure.Dtos;

using System.Text.Json.Serialization;

/// <summary>
/// PayPal’s <c>status_details</c> sub-node naming a reason for a
/// pending or failed status.
/// </summary>
internal sealed record PayPalStatusDetailsWire(
    [property: JsonPropertyName("reason")] string? Reason);
