// Plays the hosting panel's part for the plug-in: it builds the settings, the host's store and
// services and PayPal's stand-in from stubs/, makes PayPalPaymentGateway through its public
// constructor and drives it as the host would, printing each step's result.
//
//   dotnet run --project examples/HostExample -- [amount in minor units] [currency]
using System.Globalization;
using System.Text;
using Hostpanel.HostStandIns;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using PayPalStandIn;
using Renrelia.Hostpanel.Plugins.PayPal.Application;

// The same return address serves both the checkout and the account-saving step further down.
const string ReturnUrl = "https://panel.example/pay/return";
var amountText = args.Length > 0 ? args[0] : "2500";
var currencyText = args.Length > 1 ? args[1] : "USD";
// NumberStyles.None accepts plain digits only, so "25.00", "-5", " 2500" and anything above
// long.MaxValue fail to parse. Zero parses but is refused by the second test.
if (!long.TryParse(amountText, NumberStyles.None, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
{
    Console.Error.WriteLine($"'{amountText}' is not an amount: give whole minor units above zero, such as 2500 for 25.00.");
    return 1;
}

var settings = new Dictionary<string, string?>
{
    ["client_id"] = "example-client",
    ["client_secret"] = "example-secret",
    ["mode"] = "sandbox",
    ["currency"] = currencyText,
    ["webhook_id"] = "WH-EXAMPLE",
    ["brand_name"] = "Example Hosting",
};
var paypal = new PayPalRestStandIn("example-client", "example-secret", "WH-EXAMPLE");
// This one store goes to the gateway here and into every webhook call below.
var store = new InMemoryPluginStore(TimeProvider.System);
// Records what the webhook handling asks of the host, which is read back after the webhook loop.
var host = new RecordingHostPaymentApi();
var gateway = new PayPalPaymentGateway(
    new ConfigurationBuilder().AddInMemoryCollection(settings).Build(),
    NullLogger<PayPalPaymentGateway>.Instance,
    new StandInHttpClientFactory(paypal),
    store);
var ct = CancellationToken.None;

try
{
    var report = await gateway.GetStatusAsync(ct);
    Console.WriteLine($"Connection: {report.Health} ({report.Message})");

    var numeric = gateway.CurrencyCode;
    // A fifth goes to the domain line and the rest to hosting, so the two lines always add up to
    // the amount. With integer division, 2500 gives 500 and 2000, and 7 gives 1 and 6.
    var domain = amount / 5;
    var session = await gateway.CreatePaymentAsync(
        new PaymentInstruction("INV-1001", amount, ReturnUrl)
        {
            Lines = [new PaymentInvoiceLine("Web hosting", 1, amount - domain), new PaymentInvoiceLine("Domain name", 1, domain)],
            PayerEmail = "buyer@example.org",
            Language = "en",
        },
        ct);
    Console.WriteLine($"Checkout: {amount} minor units of {currencyText} ({numeric}), order {session.GatewayOrderId}, buyer sent to {session.RedirectUrl}");

    paypal.ApproveOrder(session.GatewayOrderId);
    Console.WriteLine("Checkout: the buyer approved the order on PayPal");

    var paid = await gateway.CompleteAsync(session.GatewayOrderId, new Dictionary<string, string>(), ct);
    Console.WriteLine($"Checkout: {paid.State}, capture {paid.TransactionId}, {paid.AmountMinor} minor units, currency {paid.Currency}");

    var refundId = await gateway.RefundAsync(session.GatewayOrderId, amount / 2, ct);
    var afterRefund = await gateway.GetStatusAsync(session.GatewayOrderId, ct);
    Console.WriteLine($"Refund: {amount / 2} minor units as refund {refundId}; the order now reads {afterRefund.RawStatus}");

    foreach (var delivery in paypal.TakeDeliveries())
    {
        var reply = await gateway.HandleAsync(
            new PluginCall(
                PluginArea.ExternalEvent,
                PluginRouteMethod.Post,
                "/webhook",
                delivery.Headers.ToDictionary(h => h.Key, h => (IReadOnlyList<string>)[h.Value]),
                Encoding.UTF8.GetBytes(delivery.Body),
                store,
                host),
            ct);
        Console.WriteLine($"Webhook: {delivery.EventType} answered {reply.Status} {Encoding.UTF8.GetString(reply.Body)}");
    }

    // DefaultIfEmpty prints "no order" when no webhook led the host to read one.
    Console.WriteLine($"Webhook: the host was asked to read {string.Join(", ", host.OrderReads.DefaultIfEmpty("no order"))}");

    var customer = (await gateway.EnsureCustomerAsync(new CredentialCustomerContext("client-1001"), ct)).CustomerRef;
    var saving = await gateway.BeginSaveMethodAsync(new SaveMethodContext(customer, ReturnUrl), ct);
    paypal.ApproveSetupToken(saving.SessionId);
    var saved = await gateway.CompleteSaveMethodAsync(saving.SessionId, ct);
    Console.WriteLine($"Saved account: saved {saved.Saved}, method {saved.Method?.MethodRef} for customer {customer}");

    foreach (var method in await gateway.ListMethodsAsync(customer, ct))
    {
        Console.WriteLine($"Saved account: listed {method.Brand} {method.MethodRef}, default {method.IsDefault}");
    }

    // The numeric code read earlier fills Currency, which this record takes as ISO 4217 numeric.
    // "charge-1002" is the idempotency key by which a charge with a lost reply would be looked up.
    var charge = await gateway.ChargeAsync(
        new StoredChargeInstruction(customer, saved.Method!.MethodRef, amount, numeric, "INV-1002", "charge-1002"), ct);
    Console.WriteLine($"Off-session charge: {charge.Outcome}, capture {charge.TransactionId}, {charge.AmountMinor} minor units, currency {charge.Currency}");

    await gateway.RemoveMethodAsync(customer, saved.Method.MethodRef, ct);
    Console.WriteLine($"Saved account: removed, {(await gateway.ListMethodsAsync(customer, ct)).Count} left");
    return 0;
}
catch (Exception e) when (e is ArgumentException or InvalidOperationException)
{
    // An amount the currency cannot carry, or a currency PayPal does not settle in.
    Console.Error.WriteLine($"The host's request was refused: {e.Message}");
    return 1;
}
