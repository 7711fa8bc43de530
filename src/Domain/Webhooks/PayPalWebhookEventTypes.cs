/*
 * Holds the webhook event type strings that the plugin acts on. IsKnown lets a caller drop any
 * other event type before reading it.
 */
namespace Renrelia.Hostpanel.Plugins.PayPal.Domain.Webhooks;

/// <summary>
/// The PayPal v2 event types this plugin reads.
/// </summary>
internal static class PayPalWebhookEventTypes
{
    public const string CaptureCompleted = "PAYMENT.CAPTURE.COMPLETED";
    public const string CapturePending = "PAYMENT.CAPTURE.PENDING";
    public const string CaptureDenied = "PAYMENT.CAPTURE.DENIED";
    public const string CaptureRefunded = "PAYMENT.CAPTURE.REFUNDED";
    public const string CaptureReversed = "PAYMENT.CAPTURE.REVERSED";
    public const string DisputeCreated = "CUSTOMER.DISPUTE.CREATED";
    public const string DisputeUpdated = "CUSTOMER.DISPUTE.UPDATED";
    public const string DisputeResolved = "CUSTOMER.DISPUTE.RESOLVED";

    /// <summary>
    /// The match is exact and case-sensitive. Any type not listed here, including a differently
    /// cased one, returns false.
    /// </summary>
    public static bool IsKnown(string eventType) => eventType switch
    {
        CaptureCompleted or CapturePending or CaptureDenied or CaptureRefunded or CaptureReversed
            or DisputeCreated or DisputeUpdated or DisputeResolved => true,
        _ => false
    };
}
