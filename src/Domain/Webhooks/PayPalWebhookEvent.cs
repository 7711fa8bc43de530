using Hostpanel.Sdk.Plugins.Enums;

namespace Renrelia.Hostpanel.Plugins.PayPal.Domain.Webhooks;

/// <summary>
/// The payment state a webhook event reports, already read off PayPal's event type.
/// </summary>
internal sealed record PayPalWebhookEvent(
    string Id,
    string EventType,
    string GatewayOrderId,
    GatewayPaymentState? State,
    string Reason,
    string? CaptureId = null);
