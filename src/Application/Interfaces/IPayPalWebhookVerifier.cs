/*
 * Checks a webhook delivery asynchronously and reports Verified, Rejected or Unavailable instead
 * of a plain boolean.
 */
using Renrelia.Hostpanel.Plugins.PayPal.Domain.Enums;
using Renrelia.Hostpanel.Plugins.PayPal.Domain.Webhooks;

namespace Renrelia.Hostpanel.Plugins.PayPal.Application.Interfaces;

internal interface IPayPalWebhookVerifier
{
    Task<PayPalWebhookVerdict> VerifyAsync(PayPalWebhookDelivery delivery, CancellationToken ct);
}
