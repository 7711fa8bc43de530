namespace Renrelia.Hostpanel.Plugins.PayPal.Infrastructure.Dtos;

using System.Text.Json.Serialization;

/// <summary>
/// Attributes of the wallet payment source — the vault.
/// </summary>
internal sealed record PayPalWalletAttributesWire(
    [property: JsonPropertyName("vault")] PayPalVaultWire? Vault);
