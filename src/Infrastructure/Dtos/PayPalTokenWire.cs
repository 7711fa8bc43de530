namespace Renrelia.Hostpanel.Plugins.PayPal.Infrastructure.Dtos;

using System.Text.Json.Serialization;

/// <summary>
/// The PayPal access-token response from <c>POST /v1/oauth2/token</c>.
/// </summary>
internal sealed record PayPalTokenWire(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("expires_in")] int ExpiresIn);
