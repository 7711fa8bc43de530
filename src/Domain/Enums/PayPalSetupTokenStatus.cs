/*
 * Setup token states; Unknown is 1, so default zero is unnamed.
 */
namespace Renrelia.Hostpanel.Plugins.PayPal.Domain.Enums;

internal enum PayPalSetupTokenStatus
{
    Unknown = 1,
    Created = 2,
    PayerActionRequired = 3,
    Approved = 4,
}
