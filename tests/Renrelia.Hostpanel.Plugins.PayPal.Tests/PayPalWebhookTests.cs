/*
 * Tests the PayPal plugin's webhook path: the parser that turns a raw body into a
 * PayPalWebhookEvent, the verifier that asks PayPal whether a delivery is genuine, and the gateway
 * endpoint that routes, verifies and records deliveries. Deliveries come from paying an order
 * through the real PayPalApiClient against PayPalRestStandIn over an HttpClient and taking the
 * events it queued, so their signed headers and bytes match what verification checks.
 * GatewayHarness runs the same flow through the host, whose OrderReads show whether an event
 * reached order lookup.
 */
using Hostpanel.HostStandIns;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Microsoft.Extensions.Logging.Abstractions;
using PayPalStandIn;
using Renrelia.Hostpanel.Plugins.PayPal.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.PayPal.Domain;
using Renrelia.Hostpanel.Plugins.PayPal.Domain.Enums;
using Renrelia.Hostpanel.Plugins.PayPal.Domain.Webhooks;
using Renrelia.Hostpanel.Plugins.PayPal.Infrastructure;
using Renrelia.Hostpanel.Plugins.PayPal.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.PayPal.Infrastructure.Webhooks;

namespace Renrelia.Hostpanel.Plugins.PayPal.Tests;

public sealed class PayPalWebhookTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Theory]
    [InlineData("PAYMENT.CAPTURE.COMPLETED", GatewayPaymentState.Completed)]
    [InlineData("PAYMENT.CAPTURE.PENDING", GatewayPaymentState.Pending)]
    [InlineData("PAYMENT.CAPTURE.DENIED", GatewayPaymentState.Failed)]
    [InlineData("PAYMENT.CAPTURE.REVERSED", GatewayPaymentState.Reversed)]
    [InlineData("CHECKOUT.ORDER.APPROVED", null)]
    public void Parser_ReadsACaptureEventsStateOrderCaptureAndReason(string eventType, GatewayPaymentState? state)
    {
        // The $$ raw string keeps single braces as literal JSON while {{eventType}} interpolates.
        // The expected order id comes from supplementary_data.related_ids, the capture id from
        // resource.id and the reason from status_details.reason; CHECKOUT.ORDER.APPROVED has the
        // same shape yet expects a null state.
        var parsed = new PayPalWebhookEventParser().Parse($$"""
            {"id":"WH-1","event_type":"{{eventType}}","resource_type":"capture","resource":{"id":"CAP-1",
             "status_details":{"reason":"ECHECK" },"supplementary_data":{"related_ids":{"order_id":"ORDER-1"} } } }
            """);

        Assert.Equal(new PayPalWebhookEvent("WH-1", eventType, "ORDER-1", state, "ECHECK", "CAP-1"), parsed);
    }

    [Theory]
    [InlineData("CUSTOMER.DISPUTE.RESOLVED", "RESOLVED_BUYER_FAVOUR", GatewayPaymentState.Reversed)]
    [InlineData("CUSTOMER.DISPUTE.RESOLVED", "RESOLVED_SELLER_FAVOUR", null)]
    [InlineData("CUSTOMER.DISPUTE.CREATED", "RESOLVED_BUYER_FAVOUR", null)]
    public void Parser_ReadsADisputeByItsDisputedCapture_AndOnlyABuyerWinAsAReversal(string eventType, string outcome, GatewayPaymentState? state)
    {
        var parsed = new PayPalWebhookEventParser().Parse($$"""
            {"id":"WH-2","event_type":"{{eventType}}","resource_type":"dispute","resource":{"dispute_id":"PP-D-1",
             "reason":"MERCHANDISE_OR_SERVICE_NOT_RECEIVED","dispute_outcome":{"outcome_code":"{{outcome}}"},
             "disputed_transactions":[{"seller_transaction_id":"CAP-2"}] } }
            """);

        // A dispute carries no order id, so the expected order is null, and the capture is the
        // disputed transaction's seller_transaction_id. Only RESOLVED with a buyer-favour outcome
        // becomes Reversed; CREATED stays null even with that outcome.
        Assert.Equal(new PayPalWebhookEvent("WH-2", eventType, null!, state, "MERCHANDISE_OR_SERVICE_NOT_RECEIVED", "CAP-2"), parsed);
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("[1,2]")]
    [InlineData("""{"event_type":"PAYMENT.CAPTURE.COMPLETED"}""")]
    [InlineData("""{"id":"WH-3","event_type":7}""")]
    public void Parser_GivesNullForABodyThatIsNotAnEvent(string body)
    {
        // The cases cover text that is not JSON, an array root, a missing id and a numeric
        // event_type, and each must yield null rather than throw.
        Assert.Null(new PayPalWebhookEventParser().Parse(body));
    }

    [Fact]
    public async Task Verifier_TakesPayPalsVerdict_AndIsUnavailableWithoutOne()
    {
        var paypal = new PayPalRestStandIn("id", "secret", "WEBHOOK-1");
        var queued = await CaptureDeliveryAsync(paypal);
        // Header names are lowercased so FromHeaders finds them whatever case they were sent in.
        var delivery = PayPalWebhookDelivery.FromHeaders(queued.Headers.ToDictionary(h => h.Key.ToLowerInvariant(), h => h.Value), queued.Body);

        Assert.Equal(PayPalWebhookVerdict.Verified, await Verifier(paypal, "secret").VerifyAsync(delivery, None));
        // PayPal signs the bytes it sent, so even a minified copy of the same event is refused.
        var minified = System.Text.Json.Nodes.JsonNode.Parse(delivery.Body)!.ToJsonString();
        Assert.Equal(PayPalWebhookVerdict.Rejected, await Verifier(paypal, "secret").VerifyAsync(delivery with { Body = minified }, None));
        // The same genuine delivery checked under another webhook id is refused.
        Assert.Equal(PayPalWebhookVerdict.Rejected, await Verifier(paypal, "secret", "WEBHOOK-2").VerifyAsync(delivery, None));
        // Replacing the certificate URL or emptying the signature also makes PayPal refuse it.
        Assert.Equal(PayPalWebhookVerdict.Rejected, await Verifier(paypal, "secret").VerifyAsync(delivery with { CertUrl = "https://paypal.example.org/cert" }, None));
        Assert.Equal(PayPalWebhookVerdict.Rejected, await Verifier(paypal, "secret").VerifyAsync(delivery with { TransmissionSig = "" }, None));
        // With a wrong secret the client cannot authenticate to PayPal, so there is no verdict to
        // take: Unavailable, not Rejected.
        Assert.Equal(PayPalWebhookVerdict.Unavailable, await Verifier(paypal, "wrong").VerifyAsync(delivery, None));
        // A factory that throws models missing credentials; the verifier turns that into
        // Unavailable too.
        var unconfigured = new PayPalWebhookVerifier("WEBHOOK-1", () => throw new InvalidOperationException("no client_id"), NullLogger.Instance);
        Assert.Equal(PayPalWebhookVerdict.Unavailable, await unconfigured.VerifyAsync(delivery, None));
    }

    [Fact]
    public async Task Endpoint_AnswersOnlyItsRoute_AndAcknowledgesWhatItCannotUseOrRecord()
    {
        var harness = new GatewayHarness();
        var (orderId, _) = await harness.CheckoutAsync(1000);
        var deliveries = harness.PayPal.TakeDeliveries();
        var approved = deliveries.Single(d => d.EventType == "CHECKOUT.ORDER.APPROVED");
        var completed = deliveries.Single(d => d.EventType == "PAYMENT.CAPTURE.COMPLETED");

        // A wrong route or a GET on the right one gets 404 before any verification.
        Assert.Equal(404, (await harness.Gateway.HandleAsync(harness.Call(completed) with { Route = "/other" }, None)).Status);
        Assert.Equal(404, (await harness.Gateway.HandleAsync(harness.Call(completed) with { Method = PluginRouteMethod.Get }, None)).Status);
        // The approval event is acknowledged with 200 but never reads the order, as the empty
        // OrderReads shows.
        Assert.Equal(200, (await harness.Gateway.HandleAsync(harness.Call(approved), None)).Status);
        Assert.Empty(harness.Host.OrderReads);

        // A full store cannot record the event, so each delivery counts as the first.
        var full = harness.Call(completed) with { Store = new InMemoryPluginStore(TimeProvider.System, maxKeys: 0) };
        Assert.Equal(200, (await harness.Gateway.HandleAsync(full, None)).Status);
        Assert.Equal(200, (await harness.Gateway.HandleAsync(full, None)).Status);
        // Both deliveries of the same capture therefore read the order, once each.
        Assert.Equal([orderId, orderId], harness.Host.OrderReads);

        // A wrong client_secret leaves verification unavailable, and the endpoint answers 500
        // rather than acknowledging.
        var unreachable = new GatewayHarness(("client_secret", "wrong"));
        Assert.Equal(500, (await unreachable.Gateway.HandleAsync(unreachable.Call(completed), None)).Status);
    }

    private static PayPalWebhookVerifier Verifier(PayPalRestStandIn paypal, string secret, string webhookId = "WEBHOOK-1")
    {
        IPayPalApi api = new PayPalApiClient(new HttpClient(paypal), new PayPalClientOptions(PayPalMode.Sandbox, "id", secret), NullLogger.Instance);
        // The factory returns the one client built here on every call.
        return new PayPalWebhookVerifier(webhookId, () => api, NullLogger.Instance);
    }

    /// <summary>Pays an order through the plugin's client and gives the delivery PayPal queued for its capture.</summary>
    private static async Task<StandInDelivery> CaptureDeliveryAsync(PayPalRestStandIn paypal)
    {
        // These credentials must match the ones PayPalRestStandIn was created with, or order
        // creation fails.
        var api = new PayPalApiClient(new HttpClient(paypal), new PayPalClientOptions(PayPalMode.Sandbox, "id", "secret"), NullLogger.Instance);
        var order = await api.CreateOrderAsync(
            new PaymentInstruction("INV-1", 1000, "https://panel.example/return"),
            PayPalCurrencies.FromAlpha("USD")!, null, "request-1", None);
        // The order must be approved before capture; the approval also queues its own delivery.
        paypal.ApproveOrder(order.Id);
        await api.CaptureOrderAsync(order.Id, None);
        // Last takes the most recently queued delivery, the one the capture produced.
        return paypal.TakeDeliveries().Last();
    }
}
