/*
 * Turns a raw webhook request body string into a PayPalWebhookEvent.
 */
using Renrelia.Hostpanel.Plugins.PayPal.Domain.Webhooks;

namespace Renrelia.Hostpanel.Plugins.PayPal.Application.Interfaces;

internal interface IPayPalWebhookEventReader
{
    PayPalWebhookEvent Parse(string body);
}
