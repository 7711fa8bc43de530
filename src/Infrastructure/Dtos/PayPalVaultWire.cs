namespace Renrelia.Hostpanel.Plugins.PayPal.Infrastructure.Dtos;

using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.PayPal.Domain;

/// <summary>
/// The PayPal vault section inside the wallet attributes.
/// </summary>
internal sealed record PayPalVaultWire(
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("customer")] PayPalCustomerWire? Customer = null)
{
    /// <summary>
    /// Converts to the domain vault.
    /// </summary>
    public PayPalVault ToDomain() => new(Id, Status!, Customer?.Id);
}
