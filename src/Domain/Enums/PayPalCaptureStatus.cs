/*
 * Capture states, numbered from 1, so a zero default names none.
 */
namespace Renrelia.Hostpanel.Plugins.PayPal.Domain.Enums;

internal enum PayPalCaptureStatus
{
    Unknown = 1,
    Completed = 2,
    Declined = 3,
    PartiallyRefunded = 4,
    Pending = 5,
    Refunded = 6,
    Failed = 7,
}
