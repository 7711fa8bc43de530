/*
 * Order states; values start at 1, so zero matches no member.
 */
namespace Renrelia.Hostpanel.Plugins.PayPal.Domain.Enums;

internal enum PayPalOrderStatus
{
    Unknown = 1,
    Created = 2,
    Saved = 3,
    Approved = 4,
    Voided = 5,
    Completed = 6,
    PayerActionRequired = 7,
}
