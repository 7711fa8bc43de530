namespace Renrelia.Hostpanel.Plugins.PayPal.Infrastructure.Dtos;

using System.Text.Json.Serialization;

/// <summary>
/// The PayPal wallet payment source, limited to its attributes.
/// </summary>
internal sealed record PayPalWalletWire(
    [property: JsonPropertyName("attributes")] PayPalWalletAttributesWire? Attributes);
