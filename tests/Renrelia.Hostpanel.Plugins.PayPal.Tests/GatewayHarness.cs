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

namespace Renrelia.Hostpanel.Plugins.PayPal.Tests;

/// <summary>
/// The plugin as the host joins it: made by its public constructor with the README's settings,
/// the host's store and services, and PayPal's stand-in behind the host's HttpClient.
/// </summary>
internal sealed class GatewayHarness
{
    public const string ClientId = "client-id";
    public const string ClientSecret = "client-secret";
    public const string WebhookId = "WH-STANDIN-1";
    public const string ReturnUrl = "https://panel.example/pay/return";

    public GatewayHarness(params (string Key, string? Value)[] overrides)
    {
        var settings = new Dictionary<string, string?>
        {
            ["client_id"] = ClientId,
            ["client_secret"] = ClientSecret,
            ["mode"] = "sandbox",
            ["currency"] = "EUR",
            ["webhook_id"] = WebhookId,
            ["brand_name"] = "Renrelia Hosting",
        };
        // A later override of the same key replaces an earlier one and any default.
        foreach (var (key, value) in overrides)
        {
            settings[key] = value;
        }

        Gateway = new PayPalPaymentGateway(
            new ConfigurationBuilder().AddInMemoryCollection(settings).Build(),
            NullLogger<PayPalPaymentGateway>.Instance,
            new StandInHttpClientFactory(PayPal),
            Store);
    }

    public PayPalRestStandIn PayPal { get; } = new(ClientId, ClientSecret, WebhookId);

    public InMemoryPluginStore Store { get; } = new(TimeProvider.System);

    public RecordingHostPaymentApi Host { get; } = new();

    public PayPalPaymentGateway Gateway { get; }

    /// <summary>Creates a payment, has the buyer approve it and completes it on return.</summary>
    public async Task<(string OrderId, GatewayPaymentStatus Status)> CheckoutAsync(long amountMinor, string? saveFor = null)
    {
        // The random eight-character suffix keeps each order number distinct. A payment method is
        // saved only when saveFor is given, and saveFor then becomes the customer reference.
        var session = await Gateway.CreatePaymentAsync(
            new PaymentInstruction("INV-" + Guid.NewGuid().ToString("N")[..8], amountMinor, ReturnUrl)
            {
                SavePaymentMethod = saveFor is not null,
                CustomerRef = saveFor,
            },
            CancellationToken.None);
        PayPal.ApproveOrder(session.GatewayOrderId);
        // Completes with no return parameters.
        return (session.GatewayOrderId, await Gateway.CompleteAsync(session.GatewayOrderId, new Dictionary<string, string>(), CancellationToken.None));
    }

    /// <summary>Saves a PayPal account for the client, the buyer approving it on PayPal's site.</summary>
    public async Task<SavedMethodResult> SaveAccountAsync(string clientReference)
    {
        var customer = (await Gateway.EnsureCustomerAsync(new CredentialCustomerContext(clientReference), CancellationToken.None)).CustomerRef;
        var session = await Gateway.BeginSaveMethodAsync(new SaveMethodContext(customer, ReturnUrl), CancellationToken.None);
        Assert.Equal(SaveMethodMode.Redirect, session.Mode);
        // Before the buyer approves the setup token, completing the save reports nothing saved.
        Assert.False((await Gateway.CompleteSaveMethodAsync(session.SessionId, CancellationToken.None)).Saved);

        PayPal.ApproveSetupToken(session.SessionId);
        var saved = await Gateway.CompleteSaveMethodAsync(session.SessionId, CancellationToken.None);
        // Completing again after the save returns an equal result.
        Assert.Equal(saved, await Gateway.CompleteSaveMethodAsync(session.SessionId, CancellationToken.None));
        return saved;
    }

    /// <summary>A delivery as the host forwards it to the webhook route, optionally with another body.</summary>
    public PluginCall Call(StandInDelivery delivery, string? body = null) => new(
        PluginArea.ExternalEvent,
        PluginRouteMethod.Post,
        "/webhook",
        delivery.Headers.ToDictionary(h => h.Key, h => (IReadOnlyList<string>)[h.Value]),
        Encoding.UTF8.GetBytes(body ?? delivery.Body),
        Store,
        Host);
}
