namespace Renrelia.Hostpanel.Plugins.PayPal.Infrastructure.Dtos;

using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.PayPal.Domain;

/// <summary>
/// The PayPal vault setup token as it appears on the wire — the JSON
/// shape of the <c>POST /v3/vault/setup-tokens</c> response. Snake-case
/// property mappings are explicit.
/// </summary>
internal sealed record PayPalSetupTokenWire(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("links")] IReadOnlyList<PayPalLinkWire>? Links = null)
{
    public PayPalSetupToken ToDomain()
    {
        // The approve URL comes from the first link whose rel equals "approve" exactly
        // (case-sensitive). It stays null when links are absent or none match.
        var approveUrl = Links?.FirstOrDefault(l => l.Rel == "approve")?.Href;
        return new PayPalSetupToken(Id, Status, approveUrl);
    }
}
