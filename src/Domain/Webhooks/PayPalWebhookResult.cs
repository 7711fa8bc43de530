/*
 * Positional record that pairs a verification flag with a PayPal webhook event.
 */
namespace Renrelia.Hostpanel.Plugins.PayPal.Domain.Webhooks;

internal sealed record PayPalWebhookResult(
    bool Verified,
    PayPalWebhookEvent Event
);
