namespace Renrelia.Hostpanel.Plugins.PayPal.Infrastructure.Dtos;

using System.Text.Json.Serialization;

/// <summary>
/// A PayPal verification level.
/// </summary>
internal sealed record PayPalVerifyWire(
    [property: JsonPropertyName("verification_status")]
    string? VerificationStatus);
