/*
 * Builds the relative paths of PayPal calls and picks the host by mode; the client forms each
 * request URI as BaseAddress(mode) followed by one of these paths, so every path here starts with
 * a slash and carries no host.
 */
using Renrelia.Hostpanel.Plugins.PayPal.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.PayPal.Infrastructure;

/// <summary>
/// Every path this plugin calls, and the one switch between its two hosts.
///
/// Kept together so that a path is never spelled a second time.
/// </summary>
internal static class PayPalEndpoints
{
    public const string SandboxBaseAddress = "https://api-m.sandbox.paypal.com";
    public const string LiveBaseAddress = "https://api-m.paypal.com";

    public const string Token = "/v1/oauth2/token";
    public const string Orders = "/v2/checkout/orders";
    public const string VerifyWebhookSignature = "/v1/notifications/verify-webhook-signature";
    public const string SetupTokens = "/v3/vault/setup-tokens";
    public const string PaymentTokens = "/v3/vault/payment-tokens";

    // How many of a customer's tokens one listing asks for.
    public const int PaymentTokenPageSize = 5;

    /// <summary>
    /// An unknown mode throws before any request is built, so a bad configuration never sends a
    /// call to a guessed host.
    /// </summary>
    public static string BaseAddress(PayPalMode mode) => mode switch
    {
        PayPalMode.Sandbox => SandboxBaseAddress,
        PayPalMode.Live => LiveBaseAddress,
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown PayPal mode."),
    };

    /// <summary>
    /// Ids are escaped so that one stays a single path segment: an id "A/B" becomes "A%2FB" rather
    /// than adding a level.
    /// </summary>
    public static string Order(string orderId) => Orders + "/" + Uri.EscapeDataString(orderId);

    public static string CaptureOrder(string orderId) => Order(orderId) + "/capture";

    public static string Capture(string captureId) => "/v2/payments/captures/" + Uri.EscapeDataString(captureId);

    public static string RefundCapture(string captureId) => Capture(captureId) + "/refund";

    public static string SetupToken(string setupTokenId) => SetupTokens + "/" + Uri.EscapeDataString(setupTokenId);

    public static string PaymentToken(string paymentTokenId) => PaymentTokens + "/" + Uri.EscapeDataString(paymentTokenId);

    /// <summary>
    /// With five per page, page 2 holds tokens 6 to 10, and the client's twenty-page ceiling stops
    /// at one hundred.
    /// </summary>
    public static string PaymentTokensOf(string customerId, int page) =>
        $"{PaymentTokens}?customer_id={Uri.EscapeDataString(customerId)}&page_size={PaymentTokenPageSize}&page={page}";

    /// <summary>
    /// The capture id goes into the query here rather than the path, escaped the same way.
    /// </summary>
    public static string DisputesAbout(string captureId) =>
        "/v1/customer/disputes?disputed_transaction_id=" + Uri.EscapeDataString(captureId);

    public static string Dispute(string disputeId) => "/v1/customer/disputes/" + Uri.EscapeDataString(disputeId);

    public static string Refund(string refundId) => "/v2/payments/refunds/" + Uri.EscapeDataString(refundId);
}
