using System.Text.Json;
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.PayPal.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.PayPal.Domain;
using Renrelia.Hostpanel.Plugins.PayPal.Domain.Webhooks;

namespace Renrelia.Hostpanel.Plugins.PayPal.Infrastructure.Webhooks;

/// <summary>
/// Reads the few facts the plugin acts on out of a PayPal event body, leaving the rest alone.
/// </summary>
internal sealed class PayPalWebhookEventParser : IPayPalWebhookEventReader
{
    private const string DisputePrefix = "CUSTOMER.DISPUTE.";
    private const string CaptureResource = "capture";

    /// <summary>
    /// Null for a body that is not an event: not JSON, not an object, or without an id and an
    /// event type. Any other field that is missing reads as null.
    /// </summary>
    public PayPalWebhookEvent? Parse(string body)
    {
        ArgumentNullException.ThrowIfNull(body);

        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            var id = Text(root, "id");
            var eventType = Text(root, "event_type");
            if (id is null || eventType is null)
            {
                return null;
            }

            // Missing, the resource is an undefined element, from which every read gives null.
            root.TryGetProperty("resource", out var resource);
            var dispute = eventType.StartsWith(DisputePrefix, StringComparison.Ordinal);

            // A dispute names the capture it is about among its disputed transactions, by the
            // seller's transaction id; a capture event is about its own resource.
            var captureId = dispute
                ? Text(FirstDisputedTransaction(resource), "seller_transaction_id")
                : Text(root, "resource_type") == CaptureResource ? Text(resource, "id") : null;

            return new PayPalWebhookEvent(
                id,
                eventType,
                Text(resource, "supplementary_data", "related_ids", "order_id"),
                StateOf(eventType, resource),
                Text(resource, "status_details", "reason") ?? Text(resource, "reason"),
                captureId);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A dispute implies a state only once it is resolved in the buyer's favour, when the money is
    /// back with the buyer. Null for every other event.
    /// </summary>
    private static GatewayPaymentState? StateOf(string eventType, JsonElement resource) => eventType switch
    {
        PayPalWebhookEventTypes.CaptureCompleted => GatewayPaymentState.Completed,
        PayPalWebhookEventTypes.CapturePending => GatewayPaymentState.Pending,
        PayPalWebhookEventTypes.CaptureDenied => GatewayPaymentState.Failed,
        PayPalWebhookEventTypes.CaptureRefunded => GatewayPaymentState.Refunded,
        PayPalWebhookEventTypes.CaptureReversed => GatewayPaymentState.Reversed,
        PayPalWebhookEventTypes.DisputeResolved
            when Text(resource, "dispute_outcome", "outcome_code") == PayPalDisputeOutcomes.ResolvedBuyerFavour
            => GatewayPaymentState.Reversed,
        _ => null,
    };

    private static JsonElement FirstDisputedTransaction(JsonElement resource) =>
        resource.ValueKind == JsonValueKind.Object
        && resource.TryGetProperty("disputed_transactions", out var transactions)
        && transactions.ValueKind == JsonValueKind.Array
        && transactions.GetArrayLength() > 0
            ? transactions[0]
            : default;

    /// <summary>The string at the end of the path of object properties, or null.</summary>
    private static string? Text(JsonElement element, params string[] path)
    {
        foreach (var name in path)
        {
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out element))
            {
                return null;
            }
        }

        return element.ValueKind == JsonValueKind.String ? element.GetString() : null;
    }
}
