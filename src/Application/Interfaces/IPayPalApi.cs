/*
 * Declares the asynchronous PayPal operations the plugin relies on: orders, captures, refunds,
 * vaulted setup and payment tokens, charging a saved token, dispute checks and webhook signature
 * checks. Every method takes a CancellationToken, and five of them also take a requestId string.
 */
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.PayPal.Domain;
using Renrelia.Hostpanel.Plugins.PayPal.Domain.Webhooks;

namespace Renrelia.Hostpanel.Plugins.PayPal.Application.Interfaces;

internal interface IPayPalApi
{
    Task<PayPalOrder> CreateOrderAsync(PaymentInstruction instruction, PayPalCurrency currency, string brandName, string requestId, CancellationToken ct);
    Task<PayPalOrder> GetOrderAsync(string orderId, CancellationToken ct);
    Task<PayPalOrder> CaptureOrderAsync(string orderId, CancellationToken ct);
    Task<PayPalCapture> GetCaptureAsync(string captureId, CancellationToken ct);
    /// <summary>
    /// The amount is a long named amountMinor, passed together with an explicit currency rather
    /// than as a decimal.
    /// </summary>
    Task<PayPalRefund> RefundCaptureAsync(string captureId, PayPalCurrency currency, long amountMinor, string requestId, CancellationToken ct);
    Task VerifyCredentialsAsync(CancellationToken ct);
    Task<bool> VerifyWebhookSignatureAsync(string webhookId, PayPalWebhookDelivery delivery, CancellationToken ct);
    Task<PayPalRefund> GetRefundAsync(string refundId, CancellationToken ct);
    Task<PayPalSetupToken> CreateSetupTokenAsync(string customerId, string returnUrl, string brandName, string requestId, CancellationToken ct);
    Task<PayPalSetupToken> GetSetupTokenAsync(string setupTokenId, CancellationToken ct);
    Task<PayPalPaymentToken> CreatePaymentTokenAsync(string setupTokenId, string requestId, CancellationToken ct);
    Task<PayPalPaymentToken> GetPaymentTokenAsync(string paymentTokenId, CancellationToken ct);
    Task<IReadOnlyList<PayPalPaymentToken>> ListPaymentTokensAsync(string customerId, CancellationToken ct);
    Task DeletePaymentTokenAsync(string paymentTokenId, CancellationToken ct);
    /// <summary>
    /// Charges a saved payment token and returns the resulting order; it needs an invoice reference
    /// and return URL too.
    /// </summary>
    Task<PayPalOrder> ChargePaymentTokenAsync(string paymentTokenId, PayPalCurrency currency, long amountMinor, string invoiceReference, string returnUrl, string requestId, CancellationToken ct);
    /// <summary>
    /// Gives only a yes or no for the capture, not the dispute details.
    /// </summary>
    Task<bool> HasBuyerFavourDisputeAsync(string captureId, CancellationToken ct);
}
