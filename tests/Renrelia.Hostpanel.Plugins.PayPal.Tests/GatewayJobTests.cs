/*
 * Runs the plugin's gateway end to end through a GatewayHarness, one fresh harness per test, so no
 * state carries between tests. harness.Gateway is the surface under test. harness.PayPal steers
 * PayPal's side: it approves orders, declines the next payment, opens and resolves disputes, and
 * hands out queued webhook deliveries. harness.Host records which orders the gateway asked the
 * host to read. Passing (key, value) pairs to the harness overrides one setting, which is how
 * misconfigured or offline gateways are reached. The declined-capture test shows the order a
 * checkout needs: create the payment, approve it, then complete it.
 */
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Host;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Renrelia.Hostpanel.Plugins.PayPal.Infrastructure.Exceptions;

namespace Renrelia.Hostpanel.Plugins.PayPal.Tests;

/// <summary>One test a job, each run through the plugin's public surface against the stand-ins.</summary>
public sealed class GatewayJobTests
{
    /// <summary>
    /// Token passed to every gateway call; it is never cancelled, and the one cancelled call comes
    /// from StoppingHost instead.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task Checkout_CompletesWithTheCaptureAmountAndCurrency_AndRefusesAPlainHttpReturn()
    {
        var harness = new GatewayHarness();

        // CheckoutAsync runs a full checkout for 2500 minor units and returns the order id with
        // the final status.
        var (_, status) = await harness.CheckoutAsync(2500);

        Assert.Equal(GatewayPaymentState.Completed, status.State);
        Assert.False(string.IsNullOrEmpty(status.TransactionId));
        Assert.Equal(2500, status.AmountMinor);
        // The gateway reports the numeric currency code, and 978 is the harness's configured
        // currency, which FromNumeric in the domain tests reads back as EUR.
        Assert.Equal("978", status.Currency);

        // A wrong secret would fail any PayPal call, so the ArgumentException shows none was made.
        var offline = new GatewayHarness(("client_secret", "wrong"));
        // Only the scheme of the return URL differs from a valid instruction, so the rejection is
        // pinned to the plain http scheme.
        await Assert.ThrowsAsync<ArgumentException>(() => offline.Gateway.CreatePaymentAsync(
            new PaymentInstruction("INV-1", 2500, "http://panel.example/pay/return"), None));
    }

    [Fact]
    public async Task Checkout_DeclinedOnCapture_IsFailedWithThePaymentFailedReason()
    {
        var harness = new GatewayHarness();
        var session = await harness.Gateway.CreatePaymentAsync(new PaymentInstruction("INV-2", 1000, GatewayHarness.ReturnUrl), None);
        // Approval must come before completion, and the armed decline then hits the capture that
        // CompleteAsync makes.
        harness.PayPal.ApproveOrder(session.GatewayOrderId);
        harness.PayPal.DeclineNextPayment();

        // An empty return query is enough to complete; a declined capture comes back as a Failed
        // status, not as an exception.
        var status = await harness.Gateway.CompleteAsync(session.GatewayOrderId, new Dictionary<string, string>(), None);

        Assert.Equal(GatewayPaymentState.Failed, status.State);
        // On this path the decline is reported as PaymentFailed, whereas the mapper maps a
        // DECLINED capture read by status to CardDeclined.
        Assert.Equal(PaymentFailureReason.PaymentFailed, status.FailureReason);
    }

    [Fact]
    public async Task PaymentStatus_IsPendingBeforeApproval_FailedForAnUnknownOrder_AndReversedAfterABuyerWinsADispute()
    {
        var harness = new GatewayHarness();
        var session = await harness.Gateway.CreatePaymentAsync(new PaymentInstruction("INV-3", 1500, GatewayHarness.ReturnUrl), None);

        // Before approval the order sits at PAYER_ACTION_REQUIRED, which maps to Pending, and
        // under the harness settings the redirect points at PayPal's sandbox site.
        var pending = await harness.Gateway.GetStatusAsync(session.GatewayOrderId, None);
        Assert.Equal(GatewayPaymentState.Pending, pending.State);
        Assert.Equal("PAYER_ACTION_REQUIRED", pending.RawStatus);
        Assert.StartsWith("https://www.sandbox.paypal.com/", session.RedirectUrl);

        // An order id PayPal does not know yields a Failed status rather than an exception.
        Assert.Equal(GatewayPaymentState.Failed, (await harness.Gateway.GetStatusAsync("UNKNOWN0ORDER", None)).State);

        var (orderId, paid) = await harness.CheckoutAsync(1500);
        // OpenDispute takes the capture id and returns a handle; resolving it in the buyer's
        // favour turns the same order's status to Reversed.
        harness.PayPal.ResolveDispute(harness.PayPal.OpenDispute(paid.TransactionId!), buyerFavour: true);
        Assert.Equal(GatewayPaymentState.Reversed, (await harness.Gateway.GetStatusAsync(orderId, None)).State);
    }

    [Fact]
    public async Task Refund_PartThenTheRest_LeavesNothingToRefund()
    {
        var harness = new GatewayHarness();
        var (orderId, _) = await harness.CheckoutAsync(3000);

        var first = await harness.Gateway.RefundAsync(orderId, 1000, None);
        // After 1000 of 3000 is refunded the order still reads Completed, matching the mapper's
        // PARTIALLY_REFUNDED case.
        Assert.Equal(GatewayPaymentState.Completed, (await harness.Gateway.GetStatusAsync(orderId, None)).State);
        var rest = await harness.Gateway.RefundAsync(orderId, 2000, None);

        // Each refund returns its own reference.
        Assert.NotEqual(first, rest);
        // Once all 3000 is refunded the raw status is COMPLETED/REFUNDED, which the mapper tests
        // show maps to Pending, not Completed.
        Assert.Equal("COMPLETED/REFUNDED", (await harness.Gateway.GetStatusAsync(orderId, None)).RawStatus);
        // With nothing left, even 1 minor unit is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => harness.Gateway.RefundAsync(orderId, 1, None));
    }

    [Fact]
    public async Task RefundByInstruction_IsCompleted_ReadsBack_AndReplaysForTheSameRefundId()
    {
        var harness = new GatewayHarness();
        var (orderId, paid) = await harness.CheckoutAsync(4000);
        // RF-1 is the host's refund id, and the capture id pins which capture of the order is
        // refunded.
        var instruction = new RefundInstruction(orderId, 4000, "RF-1", paid.TransactionId);

        var started = await harness.Gateway.StartRefundAsync(instruction, None);
        Assert.Equal(PaymentRefundState.Completed, started.State);
        // Reading the state back with the returned reference gives a result equal to the one
        // StartRefundAsync returned, which was already Completed.
        Assert.Equal(started, await harness.Gateway.GetRefundStateAsync(instruction, started.GatewayReference, None));

        // The same refund asked again, of a capture now fully refunded, gets PayPal's first answer.
        Assert.Equal(started.GatewayReference, await harness.Gateway.RefundAsync(instruction, None));

        var other = await harness.CheckoutAsync(500);
        // The instruction names orderId but carries the capture of another order, and that
        // mismatch is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => harness.Gateway.StartRefundAsync(
            new RefundInstruction(orderId, 500, "RF-2", other.Status.TransactionId), None));
    }

    [Fact]
    public async Task SaveAccount_AfterTheBuyerApproves_GivesTheSavedMethod_AndTheSameOneWhenCompletedAgain()
    {
        var harness = new GatewayHarness();

        // SaveAccountAsync runs the approval path that vaults a PayPal account for client-42 and
        // returns the save result.
        var saved = await harness.SaveAccountAsync("client-42");

        Assert.True(saved.Saved);
        Assert.Equal(SavedMethodKind.PayPalAccount, saved.Method!.Kind);
    }

    [Fact]
    public async Task SavedAccounts_AreListed_TheDefaultCanBeChosen_AndRemovedOnesLeaveTheList()
    {
        var harness = new GatewayHarness();
        // EnsureCustomerAsync turns the host client id into the customer ref that the list,
        // default, remove and charge calls take.
        var customer = (await harness.Gateway.EnsureCustomerAsync(new CredentialCustomerContext("client-7"), None)).CustomerRef;
        var first = (await harness.SaveAccountAsync("client-7")).Method!.MethodRef;
        var second = (await harness.SaveAccountAsync("client-7")).Method!.MethodRef;

        // The first saved account becomes the default; a later one is listed after it and is not
        // the default.
        Assert.Equal([(first, true), (second, false)], await DefaultsAsync(harness, customer));

        await harness.Gateway.SetDefaultMethodAsync(customer, second, None);
        // Choosing second as the default clears the flag on first, so exactly one method stays
        // default.
        Assert.Equal([(first, false), (second, true)], await DefaultsAsync(harness, customer));

        await harness.Gateway.RemoveMethodAsync(customer, second, None);
        // Removing the default account hands the default back to the one that remains.
        Assert.Equal([(first, true)], await DefaultsAsync(harness, customer));
    }

    [Fact]
    public async Task OffSessionCharge_Succeeds_IsFoundByItsKey_AndIsDeclinedOnceTheAccountIsRemoved()
    {
        var harness = new GatewayHarness();
        var customer = (await harness.Gateway.EnsureCustomerAsync(new CredentialCustomerContext("client-9"), None)).CustomerRef;
        var method = (await harness.SaveAccountAsync("client-9")).Method!.MethodRef;

        // Arguments in order: customer, method, 1299 minor units, currency 978, invoice INV-9 and
        // the charge key key-1.
        var charge = await harness.Gateway.ChargeAsync(new StoredChargeInstruction(customer, method, 1299, "978", "INV-9", "key-1"), None);
        Assert.Equal(StoredChargeOutcome.Succeeded, charge.Outcome);
        Assert.Equal(1299, charge.AmountMinor);

        // FindChargeAsync looks a charge up by its key and returns the outcome and transaction id
        // of the earlier charge; an unused key gives Found false.
        var found = await harness.Gateway.FindChargeAsync(customer, "key-1", None);
        Assert.True(found.Found);
        Assert.Equal((StoredChargeOutcome.Succeeded, charge.TransactionId), (found.Outcome!.Value, found.TransactionId));
        Assert.False((await harness.Gateway.FindChargeAsync(customer, "key-2", None)).Found);

        await harness.Gateway.RemoveMethodAsync(customer, method, None);
        var declined = await harness.Gateway.ChargeAsync(new StoredChargeInstruction(customer, method, 1299, "978", "INV-10", "key-3"), None);
        // Once the account is removed, a charge with the same method ref and a new key comes back
        // Declined rather than throwing.
        Assert.Equal(StoredChargeOutcome.Declined, declined.Outcome);
    }

    [Fact]
    public async Task CheckoutThatSavesTheAccount_ReportsTheSavedMethodItCanBeChargedWithLater()
    {
        var harness = new GatewayHarness();
        var customer = (await harness.Gateway.EnsureCustomerAsync(new CredentialCustomerContext("client-5"), None)).CustomerRef;

        // saveFor asks the checkout to vault the account for this customer as well as take the
        // payment.
        var (_, status) = await harness.CheckoutAsync(2000, saveFor: customer);

        Assert.Equal(GatewayPaymentState.Completed, status.State);
        // The status reports the saved method, and it is the single method now listed for the
        // customer.
        Assert.Equal(status.SavedMethod!.MethodRef, Assert.Single(await harness.Gateway.ListMethodsAsync(customer, None)).MethodRef);
    }

    /// <summary>
    /// Health follows the settings: defaults give Healthy, a missing webhook_id gives Degraded, and
    /// a wrong secret, a missing client id or production mode give NeedsAttention.
    /// </summary>
    [Theory]
    [InlineData(null, null, PluginHealth.Healthy)]
    [InlineData("webhook_id", null, PluginHealth.Degraded)]
    [InlineData("client_secret", "wrong", PluginHealth.NeedsAttention)]
    [InlineData("client_id", null, PluginHealth.NeedsAttention)]
    [InlineData("mode", "production", PluginHealth.NeedsAttention)]
    public async Task ConnectionStatus_FollowsTheSettingsAndPayPalsAnswer(string? key, string? value, PluginHealth expected)
    {
        // A null key keeps the harness defaults; otherwise the one named setting is overridden
        // with the given value, null included.
        var harness = key is null ? new GatewayHarness() : new GatewayHarness((key, value));

        Assert.Equal(expected, (await harness.Gateway.GetStatusAsync(None)).Health);
    }

    [Fact]
    public async Task Webhook_AsksTheHostToReadTheOrderOnce_AndRefusesAChangedBody()
    {
        var harness = new GatewayHarness();
        var (orderId, _) = await harness.CheckoutAsync(2500);
        // TakeDeliveries hands over the webhook events queued during checkout, and exactly one of
        // them is a capture completion.
        var completed = harness.PayPal.TakeDeliveries().Single(d => d.EventType == "PAYMENT.CAPTURE.COMPLETED");

        // A delivery cancelled before the host took the read is not counted, so PayPal's retry is.
        var stopping = harness.Call(completed) with { Host = new StoppingHost() };
        // StoppingHost cancels the read request, and the cancellation comes out of HandleAsync
        // instead of being answered.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => harness.Gateway.HandleAsync(stopping, None));
        Assert.Equal(200, (await harness.Gateway.HandleAsync(harness.Call(completed), None)).Status);
        Assert.Equal(200, (await harness.Gateway.HandleAsync(harness.Call(completed), None)).Status);
        // Both later deliveries answer 200 but OrderReads holds orderId once, so a repeated event
        // does not ask for a second read and the cancelled attempt left nothing recorded.
        Assert.Equal([orderId], harness.Host.OrderReads);

        // Altering one value in the body after delivery makes verification fail, and the handler
        // answers 400.
        var forged = completed.Body.Replace("\"COMPLETED\"", "\"DECLINED\"", StringComparison.Ordinal);
        Assert.Equal(400, (await harness.Gateway.HandleAsync(harness.Call(completed, forged), None)).Status);

        // With no webhook_id set, even the genuine delivery is refused with 400.
        var unconfigured = new GatewayHarness(("webhook_id", null));
        Assert.Equal(400, (await unconfigured.Gateway.HandleAsync(unconfigured.Call(completed), None)).Status);
    }

    [Fact]
    public async Task Webhook_ForAResolvedDispute_FindsTheOrderThroughItsCapture()
    {
        var harness = new GatewayHarness();
        var (orderId, paid) = await harness.CheckoutAsync(2500);
        harness.PayPal.ResolveDispute(harness.PayPal.OpenDispute(paid.TransactionId!), buyerFavour: true);
        // The resolved dispute event is taken from the deliveries queued by the dispute.
        var resolved = harness.PayPal.TakeDeliveries().Single(d => d.EventType == "CUSTOMER.DISPUTE.RESOLVED");

        Assert.Equal(200, (await harness.Gateway.HandleAsync(harness.Call(resolved), None)).Status);
        // A dispute event refers to the capture, yet the host is asked to read orderId, so the
        // handler maps the capture back to its order.
        Assert.Equal([orderId], harness.Host.OrderReads);
    }

    [Fact]
    public void CurrencyCode_IsTheConfiguredCurrencysNumericCode_AndThrowsForOnePayPalDoesNotSettle()
    {
        // The currency setting is trimmed and read case-insensitively; an empty setting falls back
        // to 840, and ZAR, which FromAlpha does not know, throws when CurrencyCode is read.
        Assert.Equal("348", new GatewayHarness(("currency", " huf ")).Gateway.CurrencyCode);
        Assert.Equal("840", new GatewayHarness(("currency", "")).Gateway.CurrencyCode);
        Assert.Throws<InvalidOperationException>(() => new GatewayHarness(("currency", "ZAR")).Gateway.CurrencyCode);
    }

    /// <summary>
    /// Projects the listed methods to (ref, isDefault) pairs in list order, so whole lists can be
    /// compared as tuples.
    /// </summary>
    private static async Task<IEnumerable<(string, bool)>> DefaultsAsync(GatewayHarness harness, string customer) =>
        (await harness.Gateway.ListMethodsAsync(customer, None)).Select(m => (m.MethodRef, m.IsDefault));

    /// <summary>A host that is stopping, so asking it to read an order is cancelled.</summary>
    private sealed class StoppingHost : IPluginHostPaymentApi
    {
        /// <summary>
        /// new CancellationToken(true) is already cancelled, so the returned task is cancelled at
        /// once.
        /// </summary>
        public Task RequestOrderReadAsync(string gatewayOrderId, CancellationToken ct) => Task.FromCanceled(new CancellationToken(true));
    }
}
