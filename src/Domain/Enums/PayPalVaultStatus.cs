/*
 * Vault states from Unknown to Vaulted, numbered from 1, not 0.
 */
namespace Renrelia.Hostpanel.Plugins.PayPal.Domain.Enums;

internal enum PayPalVaultStatus
{
    Unknown = 1,
    Created = 2,
    Approved = 3,
    Vaulted = 4,
}
