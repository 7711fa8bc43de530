/*
 * Refund states, starting at 1 with Unknown as the first member.
 */
namespace Renrelia.Hostpanel.Plugins.PayPal.Domain.Enums;

internal enum PayPalRefundStatus
{
    Unknown = 1,
    Cancelled = 2,
    Failed = 3,
    Pending = 4,
    Completed = 5,
}
