/*
 * Turns a fetched PayPal order into the gateway's payment status and picks the capture a refund
 * should target. Map settles nothing itself: a voided order fails, a completed order goes to
 * MapCompleted, and every other status stays pending. MapCompleted reads only the newest capture
 * and sends a completed or partially refunded one through MapPaid, which checks the order id,
 * capture id, currency and amount in turn. Any failed check goes through Hold, which logs the
 * reason and reports pending. Only a capture that passes all four checks comes back as Completed.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Renrelia.Hostpanel.Plugins.PayPal.Domain;
using Renrelia.Hostpanel.Plugins.PayPal.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.PayPal.Application;

/// <summary>
/// Maps a PayPal order's status onto the gateway contract, and refuses to call a payment settled
/// on any basis other than a completed capture.
/// </summary>
internal static class PayPalOrderStatusMapper
{
    private const string OrderIdDiffers = "the order id differs from the requested one";
    private const string CaptureIdMissing = "the capture has no id";
    private const string CurrencyUnknown = "the captured currency is missing or unknown";
    private const string AmountNotPositive = "the captured amount is missing or not positive";

    /// <summary>
    /// The saved method for a vault that PayPal reports as vaulted, or nothing.
    /// </summary>
    public static SavedMethod? SavedMethodOf(PayPalOrder order)
    {
        PayPalVault? vault = order.Vault;
        // A vault counts only when it has a non-empty id and its status parses as Vaulted. A
        // missing vault, an empty id or any other status gives null.
        if (vault?.Id is not { Length: > 0 } token
            || PayPalWire.Parse(vault.Status, PayPalVaultStatus.Unknown) != PayPalVaultStatus.Vaulted)
        {
            return null;
        }

        return PayPalStoredCredentials.Method(token, false);
    }

    public static GatewayPaymentStatus Map(
        PayPalOrder order, string requestedOrderId, ILogger logger)
    {
        // The raw order.Status string, not the parsed value, is passed on as the status text, so
        // callers see PayPal's own wording.
        PayPalOrderStatus status = PayPalWire.Parse(order.Status, PayPalOrderStatus.Unknown);

        switch (status)
        {
            case PayPalOrderStatus.Voided:
                return new GatewayPaymentStatus(GatewayPaymentState.Failed, null, order.Status);

            case PayPalOrderStatus.Completed:
                return MapCompleted(order, requestedOrderId, logger);

            default:
                // Any other status, including one that parses as Unknown, is reported as pending,
                // so an unrecognised status neither fails nor settles a payment.
                return new GatewayPaymentStatus(GatewayPaymentState.Pending, null, order.Status);
        }
    }

    /// <summary>
    /// The capture a refund must be raised against: the newest live one.
    /// </summary>
    public static PayPalCapture? FindRefundableCapture(
        PayPalOrder order, bool includeFullyRefunded = false)
    {
        // The newest capture that matches wins. For captures [Completed, Refunded] this returns
        // the Completed one, or the Refunded one when includeFullyRefunded is true.
        return order.Captures.LastOrDefault(c =>
        {
            PayPalCaptureStatus capture = PayPalWire.Parse(c.Status, PayPalCaptureStatus.Unknown);
            return capture is PayPalCaptureStatus.Completed
                    or PayPalCaptureStatus.PartiallyRefunded
                || (includeFullyRefunded && capture == PayPalCaptureStatus.Refunded);
        });
    }

    private static GatewayPaymentStatus MapCompleted(
        PayPalOrder order, string requestedOrderId, ILogger logger)
    {
        // Several captures mean several attempts: the most recent one is authoritative.
        PayPalCapture? capture = order.Captures.LastOrDefault();
        if (capture is null)
        {
            // The "/none" suffix tells a completed order that has no capture apart from an
            // ordinary pending status.
            return new GatewayPaymentStatus(
                GatewayPaymentState.Pending, null, order.Status + "/none");
        }

        // The text joins order status, capture status and pending reason with slashes. A COMPLETED
        // order whose capture is PENDING for reason R gives "COMPLETED/PENDING/R".
        string raw = capture.PendingReason is null
            ? order.Status + "/" + capture.Status
            : $"{order.Status}/{capture.Status}/{capture.PendingReason}";

        switch (PayPalWire.Parse(capture.Status, PayPalCaptureStatus.Unknown))
        {
            case PayPalCaptureStatus.Completed:
            case PayPalCaptureStatus.PartiallyRefunded:
                return MapPaid(order, capture, raw, requestedOrderId, logger);

            case PayPalCaptureStatus.Declined:
                return new GatewayPaymentStatus(GatewayPaymentState.Failed, null, raw)
                {
                    FailureReason = PaymentFailureReason.CardDeclined
                };

            case PayPalCaptureStatus.Failed:
                return new GatewayPaymentStatus(GatewayPaymentState.Failed, null, raw)
                {
                    FailureReason = PaymentFailureReason.PaymentFailed
                };

            // Any other capture status, such as Pending, Refunded or one parsed as Unknown, stays
            // pending.
            default:
                return new GatewayPaymentStatus(GatewayPaymentState.Pending, null, raw);
        }
    }

    private static GatewayPaymentStatus MapPaid(
        PayPalOrder order,
        PayPalCapture capture,
        string raw,
        string requestedOrderId,
        ILogger logger)
    {
        // The checks run in a fixed order and the first failure is the one logged. The order id
        // must match exactly, case included.
        if (!string.Equals(order.Id, requestedOrderId, StringComparison.Ordinal))
        {
            return Hold(raw, requestedOrderId, OrderIdDiffers, logger);
        }

        if (string.IsNullOrEmpty(capture.Id))
        {
            return Hold(raw, requestedOrderId, CaptureIdMissing, logger);
        }

        PayPalCurrency? currency = PayPalCurrencies.FromAlpha(capture.CurrencyCode);
        if (currency is null)
        {
            return Hold(raw, requestedOrderId, CurrencyUnknown, logger);
        }

        // The pattern "is not > 0" rejects a null result as well as zero and negative amounts.
        long? amountMinor = PayPalCurrencies.ToMinor(capture.Value, currency);
        if (amountMinor is not > 0)
        {
            return Hold(raw, requestedOrderId, AmountNotPositive, logger);
        }

        // Only here does a status carry a capture id, a minor-unit amount and the currency's
        // numeric code.
        return new GatewayPaymentStatus(
            GatewayPaymentState.Completed,
            capture.Id,
            raw,
            amountMinor,
            currency.Numeric,
            SavedMethodOf(order));
    }

    /// <remarks>
    /// A completed capture that fails an integrity check is held as pending, never confirmed:
    /// when the numbers do not add up there is nothing gained by acting on them.
    /// </remarks>
    private static GatewayPaymentStatus Hold(
        string raw, string requestedOrderId, string reason, ILogger logger)
    {
        logger.LogWarning(
            "PayPal order {OrderId} is completed but is held as pending: {Reason}",
            requestedOrderId,
            reason);
        // A held status carries no capture id or amount, so nothing downstream can treat it as
        // paid.
        return new GatewayPaymentStatus(GatewayPaymentState.Pending, null, raw);
    }
}
