/*
 * Outcomes of webhook verification; no member has the value zero.
 */
namespace Renrelia.Hostpanel.Plugins.PayPal.Domain.Enums;

internal enum PayPalWebhookVerdict
{
    Verified = 1,
    Rejected = 2,
    Unavailable = 3,
}
