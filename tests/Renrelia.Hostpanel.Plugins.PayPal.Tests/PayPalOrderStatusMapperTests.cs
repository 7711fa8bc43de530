/*
 * Pins how PayPalOrderStatusMapper.Map turns a PayPal order and its captures into the host's
 * payment status. The order status alone decides only the unsettled and voided cases; a COMPLETED
 * order settles only through a capture that also passes checks on order id, capture id, currency
 * and amount. The raw status joins order status, capture status and reason with slashes, writing
 * "none" when no capture exists. FindRefundableCapture and SavedMethodOf read the same order
 * shape.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.PayPal.Application;
using Renrelia.Hostpanel.Plugins.PayPal.Domain;

namespace Renrelia.Hostpanel.Plugins.PayPal.Tests;

/// <summary>
/// Each case builds a PayPalOrder directly and calls the static mapper with a null logger.
/// </summary>
public sealed class PayPalOrderStatusMapperTests
{
    /// <summary>
    /// An unknown order status stays Pending and VOIDED fails. A COMPLETED order settles only with
    /// a COMPLETED or PARTIALLY_REFUNDED capture; a missing, pending or refunded capture leaves it
    /// Pending, and a declined or failed capture makes it Failed.
    /// </summary>
    [Theory]
    [InlineData("PAYER_ACTION_REQUIRED", null, null, GatewayPaymentState.Pending, "PAYER_ACTION_REQUIRED")]
    [InlineData("SOMETHING_NEW", null, null, GatewayPaymentState.Pending, "SOMETHING_NEW")]
    [InlineData("VOIDED", null, null, GatewayPaymentState.Failed, "VOIDED")]
    [InlineData("COMPLETED", null, null, GatewayPaymentState.Pending, "COMPLETED/none")]
    [InlineData("COMPLETED", "PENDING", "ECHECK", GatewayPaymentState.Pending, "COMPLETED/PENDING/ECHECK")]
    [InlineData("COMPLETED", "REFUNDED", null, GatewayPaymentState.Pending, "COMPLETED/REFUNDED")]
    [InlineData("COMPLETED", "DECLINED", null, GatewayPaymentState.Failed, "COMPLETED/DECLINED")]
    [InlineData("COMPLETED", "FAILED", null, GatewayPaymentState.Failed, "COMPLETED/FAILED")]
    [InlineData("COMPLETED", "PARTIALLY_REFUNDED", null, GatewayPaymentState.Completed, "COMPLETED/PARTIALLY_REFUNDED")]
    public void Map_SettlesOnlyOnACompletedCapture(string orderStatus, string? captureStatus, string? reason, GatewayPaymentState state, string raw)
    {
        // A capture of EUR 10.00 is added only when the case names a capture status.
        PayPalCapture[] captures = captureStatus is null ? [] : [new("CAP-1", captureStatus, "EUR", "10.00", reason)];

        var status = PayPalOrderStatusMapper.Map(new PayPalOrder("ORDER-1", orderStatus, null, captures), "ORDER-1", NullLogger.Instance);

        Assert.Equal((state, raw), (status.State, status.RawStatus));
        // The capture id becomes the transaction id only when the status settles.
        Assert.Equal(state == GatewayPaymentState.Completed ? "CAP-1" : null, status.TransactionId);
        // DECLINED maps to CardDeclined and FAILED to PaymentFailed; every other case gives no
        // reason.
        Assert.Equal(captureStatus switch { "DECLINED" => PaymentFailureReason.CardDeclined, "FAILED" => PaymentFailureReason.PaymentFailed, _ => (PaymentFailureReason?)null }, status.FailureReason);
    }

    /// <summary>
    /// JPY "1500" stays 1500; HUF "100" becomes 10000 because the platform keeps two decimals for
    /// HUF while PayPal sends none; EUR "12.3" becomes 1230. The currency comes back as its numeric
    /// code.
    /// </summary>
    [Theory]
    [InlineData("JPY", "1500", 1500, "392")]
    [InlineData("HUF", "100", 10000, "348")]
    [InlineData("EUR", "12.3", 1230, "978")]
    public void Map_ReportsTheAmountInThePlatformsMinorUnitsAndTheNumericCurrency(string currency, string value, long minor, string numeric)
    {
        var order = new PayPalOrder("ORDER-1", "COMPLETED", null, [new PayPalCapture("CAP-1", "COMPLETED", currency, value)]);

        var status = PayPalOrderStatusMapper.Map(order, "ORDER-1", NullLogger.Instance);

        Assert.Equal((GatewayPaymentState.Completed, minor, numeric), (status.State, status.AmountMinor!.Value, status.Currency));
    }

    /// <summary>
    /// Each case breaks one check: the requested id differs only in case, the capture id is empty,
    /// the currency is unknown, the amount is zero, or it has three decimals for EUR.
    /// </summary>
    [Theory]
    [InlineData("order-1", "CAP-1", "EUR", "10.00")]
    [InlineData("ORDER-1", "", "EUR", "10.00")]
    [InlineData("ORDER-1", "CAP-1", "ZAR", "10.00")]
    [InlineData("ORDER-1", "CAP-1", "EUR", "0.00")]
    [InlineData("ORDER-1", "CAP-1", "EUR", "10.001")]
    public void Map_HoldsACompletedCaptureThatFailsAnIntegrityCheckAsPending(string requestedId, string captureId, string currency, string value)
    {
        var order = new PayPalOrder("ORDER-1", "COMPLETED", null, [new PayPalCapture(captureId, "COMPLETED", currency, value)]);

        var status = PayPalOrderStatusMapper.Map(order, requestedId, NullLogger.Instance);

        // A completed capture that fails any check is held as Pending with no transaction id.
        Assert.Equal((GatewayPaymentState.Pending, null), (status.State, status.TransactionId));
    }

    [Fact]
    public void FindRefundableCapture_TakesTheNewestLiveCapture_AndARefundedOneOnlyWhenAsked()
    {
        var order = new PayPalOrder("ORDER-1", "COMPLETED", null,
        [
            new PayPalCapture("CAP-1", "PARTIALLY_REFUNDED", "EUR", "10.00"),
            new PayPalCapture("CAP-2", "REFUNDED", "EUR", "10.00"),
            new PayPalCapture("CAP-3", "DECLINED", "EUR", "10.00"),
        ]);

        // By default the fully refunded CAP-2 and the declined CAP-3 are skipped, leaving CAP-1.
        Assert.Equal("CAP-1", PayPalOrderStatusMapper.FindRefundableCapture(order)!.Id);
        // Once fully refunded captures are allowed, CAP-2 is chosen over CAP-1, the later capture
        // in the list winning.
        Assert.Equal("CAP-2", PayPalOrderStatusMapper.FindRefundableCapture(order, includeFullyRefunded: true)!.Id);
    }

    [Theory]
    [InlineData("TOKEN-1", "VAULTED", true)]
    [InlineData("TOKEN-1", "APPROVED", false)]
    [InlineData("", "VAULTED", false)]
    public void SavedMethodOf_NamesOnlyAVaultedAccount(string vaultId, string vaultStatus, bool saved)
    {
        // Only a VAULTED vault with a non-empty id gives a saved method, and its ref is the vault
        // id.
        var order = new PayPalOrder("ORDER-1", "COMPLETED", null, [], new PayPalVault(vaultId, vaultStatus, "hp1"));

        Assert.Equal(saved ? "TOKEN-1" : null, PayPalOrderStatusMapper.SavedMethodOf(order)?.MethodRef);
    }
}
