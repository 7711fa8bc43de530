/*
 * Connects the Hostpanel payment, refund, stored-credential, webhook and status contracts to
 * PayPal. Orders are created with an approval link, then settled by reading and, when completing,
 * capturing them, and refunds are placed against a capture. Stored-method calls are forwarded to
 * PayPalStoredCredentials, and each webhook call builds a fresh PayPalWebhookEndpoint. Every
 * PayPal call goes through CreateClient, which reads mode, client id and secret from configuration
 * each time and swaps the one cached API client, under a lock, when they change. Settings changes
 * therefore take effect on the next call without restarting the plugin.
 */
using Renrelia.Hostpanel.Plugins.PayPal.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.PayPal.Domain;
using Renrelia.Hostpanel.Plugins.PayPal.Domain.Enums;
using Renrelia.Hostpanel.Plugins.PayPal.Infrastructure;
using Renrelia.Hostpanel.Plugins.PayPal.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.PayPal.Infrastructure.Exceptions;
using Renrelia.Hostpanel.Plugins.PayPal.Infrastructure.Webhooks;
using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Lifecycle;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Hostpanel.Sdk.Plugins.Store;
using Hostpanel.Sdk.Plugins.Enums;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.PayPal.Application;

// PayPal as a Hostpanel payment gateway (paypal).
//
// Beside the payment contract it offers stored payment methods through PayPal's Vault,
// an endpoint for PayPal's webhook events and a connection status check.
public sealed class PayPalPaymentGateway : PaymentGatewayBase, IStoredCredentialPlugin, IPaymentPlugin,
    IPaymentRefundStatePlugin, IPaymentReturnPlugin, IPluginEndpoints, IPluginStatus
{
    /// <summary>
    /// Serves both as the plugin id given to the base class and as the name of the HttpClient taken
    /// from the factory.
    /// </summary>
    public const string PluginId = "paypal";

    private const string DefaultCurrency = "USD";
    private const string SandboxModeName = "sandbox";
    private const string LiveModeName = "live";
    /// <summary>
    /// Compared with PayPalApiException.HttpStatus in IsUnknownOrder.
    /// </summary>
    private const int NotFoundStatus = 404;
    /// <summary>
    /// Separates rejected credentials from other failures in the connection check.
    /// </summary>
    private const int UnauthorizedStatus = 401;
    /// <summary>
    /// Detail text of the Reversed status that ReportReversalAsync returns.
    /// </summary>
    private const string ReversedByDispute = "REVERSED/DISPUTE_RESOLVED_BUYER_FAVOUR";

    private readonly ILogger<PayPalPaymentGateway> _logger;
    private readonly HttpClient _http;
    private readonly PayPalStoredCredentials _stored;

    /// <summary>
    /// The options _client was built with; CreateClient sets both together under _clientGate and
    /// compares new settings against these.
    /// </summary>
    private PayPalClientOptions? _clientOptions;
    private IPayPalApi? _client;

    /// <summary>
    /// Takes the named client for this plugin from the factory, then runs the internal constructor.
    /// </summary>
    public PayPalPaymentGateway(IConfiguration configuration, ILogger<PayPalPaymentGateway> logger, IHttpClientFactory httpClientFactory, IPluginStore pluginStore)
        : this(configuration, logger, httpClientFactory.CreateClient(PluginId), pluginStore)
    {
    }

    /// <summary>
    /// Guards the _client and _clientOptions pair so concurrent calls never see a client paired
    /// with other options.
    /// </summary>
    private readonly object _clientGate = new();

    internal PayPalPaymentGateway(IConfiguration configuration, ILogger<PayPalPaymentGateway> logger,
        HttpClient httpClient, IPluginStore pluginStore)
        : base(PluginId, configuration, logger)
    {
        _logger = logger;
        _http = httpClient;
        // The stored-credential logic receives delegates, not values, so it reads the current
        // client, currency and brand name on each use. It settles orders through the same
        // capturing path as CompleteAsync.
        _stored = new PayPalStoredCredentials(
            CreateClient,
            ConfiguredCurrency,
            () => GetConfig(PayPalConfigKeys.BrandName),
            (orderId, ct) => SettleAsync(orderId, capture: true, ct),
            new PayPalMarkerStore(pluginStore, logger),
            logger);
    }

    /// <summary>
    /// Throws InvalidOperationException when the configured currency is not one PayPalCurrencies
    /// knows.
    /// </summary>
    public string CurrencyCode => ConfiguredCurrency().Numeric;

    public async Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);

        if (!Uri.TryCreate(instruction.ReturnUrl, UriKind.Absolute, out var returnUrl) || returnUrl.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("The return URL must be an absolute https address.", nameof(instruction));
        }

        var currency = ConfiguredCurrency();

        // The vault customer id is sent only when saving was asked for and the customer ref passes
        // the vault id check. Otherwise the order is created without one.
        var vaultCustomerId = instruction.SavePaymentMethod && PayPalVaultCustomerIds.IsValid(instruction.CustomerRef)
            ? instruction.CustomerRef
            : null;

        var items = PayPalOrderItems.TryBuild(instruction.Lines, instruction.AmountMinor, currency);

        // Every value that shapes the order body goes into the request id, including the item list
        // and the vault customer id. A field added to the order request should be added here too,
        // or two orders differing only in it would get the same id.
        var requestId = PayPalRequestIds.ForOrder(
            instruction.OrderNumber,
            instruction.AmountMinor,
            currency.Alpha,
            instruction.ReturnUrl,
            instruction.PayerEmail,
            instruction.PayerName,
            instruction.BillingCountry,
            items,
            vaultCustomerId);

        // CreateClient throws InvalidOperationException here if mode, client id or secret is
        // missing or the mode is not valid.
        var order = await CreateClient().CreateOrderAsync(
            instruction,
            currency,
            GetConfig(PayPalConfigKeys.BrandName),
            requestId,
            ct);

        // An order is accepted only with an id and an approval link that passes the PayPal host
        // check. Otherwise a PayPalApiException with HTTP status 0 is thrown, since the HTTP call
        // itself succeeded.
        return string.IsNullOrEmpty(order.Id) || !PayPalHosts.IsPayPalHttpsUrl(order.ApprovalUrl)
            ? throw new PayPalApiException("create order", 0, null, null)
            : new PaymentSession(order.Id, order.ApprovalUrl);
    }

    /// <summary>
    /// Reads the order without capturing it, so polling never moves money; only CompleteAsync
    /// captures.
    /// </summary>
    public async Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct) =>
        (await SettleAsync(gatewayOrderId, capture: false, ct)).Status;

    public async Task<GatewayPaymentStatus> CompleteAsync(string gatewayOrderId,
        IReadOnlyDictionary<string, string> returnParameters, CancellationToken ct) =>
        (await SettleAsync(gatewayOrderId, capture: true, ct)).Status;

    /// <summary>
    /// Passes no transaction id and excludes fully refunded captures, so the capture is chosen from
    /// the order.
    /// </summary>
    public async Task<string> RefundAsync(string gatewayOrderId, long amountMinor, CancellationToken ct) =>
        (await RefundCoreAsync(gatewayOrderId, amountMinor, PayPalRequestIds.ForRefund(), false, null, ct)).Id;

    public async Task<string> RefundAsync(RefundInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        // Shares StartRefundCoreAsync with StartRefundAsync, so both derive the PayPal request id
        // from the instruction's RefundId.
        return (await StartRefundCoreAsync(instruction, ct)).Id;
    }

    public async Task<PaymentRefundResult> StartRefundAsync(RefundInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        var refund = await StartRefundCoreAsync(instruction, ct);

        // RefundCoreAsync has already thrown on Cancelled, Failed and Unknown, so every status
        // here other than Completed is reported as pending.
        return PayPalWire.Parse(refund.Status, PayPalRefundStatus.Unknown) == PayPalRefundStatus.Completed
            ? PaymentRefundResult.Completed(refund.Id)
            : PaymentRefundResult.Pending(refund.Id);
    }

    public async Task<PaymentRefundResult> GetRefundStateAsync(RefundInstruction instruction,
        string gatewayReference, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayReference);

        var refund = await CreateClient().GetRefundAsync(gatewayReference, ct);

        // Cancelled and failed both map to Failed. A status outside the known ones throws,
        // carrying PayPal's raw status text.
        return PayPalWire.Parse(refund.Status, PayPalRefundStatus.Unknown) switch
        {
            PayPalRefundStatus.Completed => PaymentRefundResult.Completed(gatewayReference),
            PayPalRefundStatus.Pending => PaymentRefundResult.Pending(gatewayReference),
            PayPalRefundStatus.Cancelled or PayPalRefundStatus.Failed =>
                PaymentRefundResult.Failed(gatewayReference),
            _ => throw new PayPalApiException("show refund", 0, refund.Status, null),
        };
    }

    /// <summary>
    /// The customer step needs no PayPal call, so its synchronous result is wrapped in a completed
    /// task.
    /// </summary>
    public Task<CredentialCustomerResult> EnsureCustomerAsync(CredentialCustomerContext context, CancellationToken ct) =>
        Task.FromResult(_stored.EnsureCustomer(context));

    public async Task<SaveMethodSession> BeginSaveMethodAsync(SaveMethodContext context, CancellationToken ct) =>
        await _stored.BeginSaveMethodAsync(context, ct);

    public async Task<SavedMethodResult> CompleteSaveMethodAsync(string sessionId, CancellationToken ct) =>
        await _stored.CompleteSaveMethodAsync(sessionId, ct);

    public async Task<StoredChargeResult> ChargeAsync(StoredChargeInstruction instruction, CancellationToken ct) =>
        await _stored.ChargeAsync(instruction, ct);

    public async Task<StoredChargeLookup> FindChargeAsync(string customerRef, string idempotencyKey, CancellationToken ct) =>
        await _stored.FindChargeAsync(customerRef, idempotencyKey, ct);

    public async Task<IReadOnlyList<SavedMethod>> ListMethodsAsync(string customerRef, CancellationToken ct) =>
        await _stored.ListMethodsAsync(customerRef, ct);

    public async Task SetDefaultMethodAsync(string customerRef, string methodRef, CancellationToken ct) =>
        await _stored.SetDefaultMethodAsync(customerRef, methodRef, ct);

    public async Task RemoveMethodAsync(string customerRef, string methodRef, CancellationToken ct) =>
        await _stored.RemoveMethodAsync(customerRef, methodRef, ct);

    public async Task<PluginStatusReport> GetStatusAsync(CancellationToken ct)
    {
        IPayPalApi api;

        try
        {
            // Mode, client id and secret are checked first; Require and ConfiguredMode signal a
            // missing or invalid value with InvalidOperationException.
            api = CreateClient();
        }
        catch (InvalidOperationException)
        {
            return new PluginStatusReport(PluginHealth.NeedsAttention,
                "The client id, the client secret or the mode is missing or not valid.");
        }

        try
        {
            // Only PayPalApiException is turned into a report here; 401 means the credentials are
            // refused for the configured mode.
            await api.VerifyCredentialsAsync(ct);
        }
        catch (PayPalApiException ex)
        {
            _logger.LogWarning("The PayPal connection check failed with HTTP status {Status}", ex.HttpStatus);

            return ex.HttpStatus == UnauthorizedStatus
                ? new PluginStatusReport(PluginHealth.NeedsAttention, "PayPal does not accept the client id and secret for this mode.")
                : new PluginStatusReport(PluginHealth.NeedsAttention, "PayPal could not be reached or answered with an error.");
        }

        // A working connection without webhook_id is Degraded rather than Healthy, because
        // incoming events cannot then be verified.
        return string.IsNullOrWhiteSpace(GetConfig(PayPalConfigKeys.WebhookId))
            ? new PluginStatusReport(PluginHealth.Degraded, "Connected, but webhook_id is not set, so PayPal events are not verified.")
            : new PluginStatusReport(PluginHealth.Healthy, "Connected to PayPal.");
    }

    public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(call);

        // Read on every call so a changed webhook id applies at once. When it is blank, no
        // verifier is passed to the endpoint.
        var webhookId = GetConfig(PayPalConfigKeys.WebhookId);

        var endpoint = new PayPalWebhookEndpoint(
            string.IsNullOrWhiteSpace(webhookId) ? null : new PayPalWebhookVerifier(webhookId, CreateClient, _logger),
            new PayPalWebhookEventParser(),
            CreateClient,
            _logger);

        return await endpoint.HandleAsync(call, ct);
    }

    // Reads a PayPal order and, when asked to and the payer has approved it, captures it.
    // An order PayPal does not know is reported as failed; a declined instrument likewise.
    private async Task<PayPalSettlement> SettleAsync(string gatewayOrderId, bool capture, CancellationToken ct)
    {
        // Shared by GetStatusAsync (capture false), CompleteAsync and the stored-credential charge
        // path (capture true).
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayOrderId);

        var client = CreateClient();
        PayPalOrder order;

        try
        {
            order = await client.GetOrderAsync(gatewayOrderId, ct);
        }
        catch (PayPalApiException ex) when (IsUnknownOrder(ex))
        {
            // The order id is unknown to PayPal, so the payment fails with PayPal's error name and
            // no action link.
            return new PayPalSettlement(
                new GatewayPaymentStatus(GatewayPaymentState.Failed, null, ex.ErrorName), null);
        }

        // Only an APPROVED order is captured. For example, a CREATED order read with capture true
        // is mapped as read, without a capture call.
        if (capture && PayPalWire.Parse(order.Status, PayPalOrderStatus.Unknown) == PayPalOrderStatus.Approved)
        {
            try
            {
                order = await client.CaptureOrderAsync(gatewayOrderId, ct);
            }
            catch (PayPalApiException ex) when (ex.ErrorName == PayPalErrorNames.OrderAlreadyCaptured)
            {
                // A concurrent capture won the race. The order is captured, so the
                // current status is read back rather than reported as a failure.
                order = await client.GetOrderAsync(gatewayOrderId, ct);
            }
            catch (PayPalApiException ex) when (ex.ErrorName == PayPalErrorNames.InstrumentDeclined)
            {
                // A declined instrument is a payment failure, not a transport error, so it is
                // returned with PaymentFailed instead of thrown.
                return new PayPalSettlement(new GatewayPaymentStatus(
                    GatewayPaymentState.Failed,
                    null,
                    ex.ErrorName)
                {
                    FailureReason = PaymentFailureReason.PaymentFailed,
                }, null);
            }
        }

        // The mapper turns the order into a gateway status, then a dispute check may replace it
        // with Reversed.
        var status = PayPalOrderStatusMapper.Map(order, gatewayOrderId, _logger);
        status = await ReportReversalAsync(client, order, status, ct);

        // A link is returned only when the payment is pending, PayPal asks for payer action, and
        // the approval link is a PayPal https address.
        var actionUrl = status.State == GatewayPaymentState.Pending
            && PayPalWire.Parse(order.Status, PayPalOrderStatus.Unknown) == PayPalOrderStatus.PayerActionRequired
            && PayPalHosts.IsPayPalHttpsUrl(order.ApprovalUrl)
            ? order.ApprovalUrl
            : null;

        return new PayPalSettlement(status, actionUrl);
    }

    // A refunded capture of a completed order whose buyer won a dispute is reported as
    // reversed. A failure to read the disputes leaves the status as it is, so settling
    // the order does not fail on it.
    private async Task<GatewayPaymentStatus> ReportReversalAsync(IPayPalApi client, PayPalOrder order,
        GatewayPaymentStatus status, CancellationToken ct)
    {
        // Only the most recent capture is checked for a refund and a dispute.
        var capture = order.Captures.LastOrDefault();

        // The dispute lookup runs only when the mapper reports Pending, the order is COMPLETED and
        // its last capture is REFUNDED; any other case returns the status unchanged.
        if (status.State != GatewayPaymentState.Pending
            || string.IsNullOrEmpty(capture?.Id)
            || PayPalWire.Parse(order.Status, PayPalOrderStatus.Unknown) != PayPalOrderStatus.Completed
            || PayPalWire.Parse(capture.Status, PayPalCaptureStatus.Unknown) != PayPalCaptureStatus.Refunded)
        {
            return status;
        }

        try
        {
            var reversed = await client.HasBuyerFavourDisputeAsync(capture.Id, ct);

            return reversed
                ? new GatewayPaymentStatus(GatewayPaymentState.Reversed, null, ReversedByDispute)
                : status;
        }
        catch (PayPalApiException ex)
        {
            _logger.LogWarning("The disputes about a refunded PayPal capture could not be read (HTTP status {Status}), "
                + "so the payment is not reported as reversed", ex.HttpStatus);

            return status;
        }
    }

    /// <summary>
    /// Validates the amount, resolves the capture to refund, refunds it in the capture's own
    /// currency, and rejects refunds PayPal did not accept.
    /// </summary>
    private async Task<PayPalRefund> RefundCoreAsync(string gatewayOrderId, long amountMinor,
        string requestId, bool includeFullyRefunded, string? transactionId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayOrderId);

        // Zero or negative amounts fail before any PayPal call.
        if (amountMinor <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(amountMinor), amountMinor,
                "A refund amount must be positive.");
        }

        var client = CreateClient();
        PayPalCapture? target;

        // Without a transaction id the capture is chosen from the order. includeFullyRefunded is
        // passed through to FindRefundableCapture.
        if (string.IsNullOrWhiteSpace(transactionId))
        {
            target = PayPalOrderStatusMapper.FindRefundableCapture(
                await client.GetOrderAsync(gatewayOrderId, ct), includeFullyRefunded);
        }
        else
        {
            target = await client.GetCaptureAsync(transactionId, ct);

            // Ordinal comparison, so a capture id belonging to another order, or to the same id in
            // different letter case, is refused.
            if (!string.Equals(target.OrderId, gatewayOrderId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("PayPal: the transaction does not belong to the order.");
            }
        }

        // The refund currency comes from the capture, not from the configured currency. A missing
        // capture, capture id or known currency stops the refund.
        var currency = PayPalCurrencies.FromAlpha(target?.CurrencyCode);
        if (target?.Id is null || currency is null)
        {
            throw new InvalidOperationException("PayPal: the order has no captured payment that can be refunded.");
        }

        var refund = await client.RefundCaptureAsync(target.Id, currency, amountMinor, requestId, ct);
        var status = PayPalWire.Parse(refund.Status, PayPalRefundStatus.Unknown);

        // Accepted only with a refund id and a status other than cancelled, failed or unknown;
        // pending and completed pass.
        if (string.IsNullOrEmpty(refund.Id)
            || status is PayPalRefundStatus.Cancelled or PayPalRefundStatus.Failed or PayPalRefundStatus.Unknown)
        {
            _logger.LogWarning("PayPal refund of order {OrderId} ended with status {Status}", gatewayOrderId, refund.Status);
            throw new PayPalApiException("refund capture", 0, refund.Status, null);
        }

        return refund;
    }

    private async Task<PayPalRefund> StartRefundCoreAsync(RefundInstruction instruction, CancellationToken ct) =>
        await RefundCoreAsync(
            instruction.GatewayOrderId,
            instruction.AmountMinor,
            PayPalRequestIds.ForRefund(instruction.RefundId),
            includeFullyRefunded: true,
            instruction.TransactionId,
            ct);

    /// <summary>
    /// An order counts as unknown on HTTP 404 or on either not-found error name, whatever the
    /// status.
    /// </summary>
    private static bool IsUnknownOrder(PayPalApiException ex) =>
        ex.HttpStatus == NotFoundStatus || ex.ErrorName is PayPalErrorNames.ResourceNotFound or PayPalErrorNames.InvalidResourceId;

    private IPayPalApi CreateClient()
    {
        // Built from configuration before taking the lock, so a missing setting throws without
        // touching the cached client.
        var options = new PayPalClientOptions(ConfiguredMode(), Require(PayPalConfigKeys.ClientId), Require(PayPalConfigKeys.ClientSecret));

        lock (_clientGate)
        {
            // The client is reused while the options match. A change of mode, id or secret, such
            // as switching sandbox to live, builds a new one on the next call.
            if (_client is null || _clientOptions is null || !_clientOptions.SameAs(options))
            {
                _client = new PayPalApiClient(_http, options, _logger);
                _clientOptions = options;
            }

            return _client;
        }
    }

    /// <summary>
    /// Trimmed and lower-cased first, so " Sandbox " selects sandbox; any other value throws
    /// InvalidOperationException.
    /// </summary>
    private PayPalMode ConfiguredMode() =>
        Require(PayPalConfigKeys.Mode).Trim().ToLowerInvariant() switch
        {
            SandboxModeName => PayPalMode.Sandbox,
            LiveModeName => PayPalMode.Live,
            _ => throw new InvalidOperationException("PayPal: the 'mode' setting must be 'sandbox' or 'live'."),
        };

    private PayPalCurrency ConfiguredCurrency()
    {
        var configured = GetConfig(PayPalConfigKeys.Currency);
        // A blank or missing currency setting falls back to USD; other values are only trimmed
        // before lookup.
        var alpha = string.IsNullOrWhiteSpace(configured) ? DefaultCurrency : configured.Trim();

        return PayPalCurrencies.FromAlpha(alpha)
            ?? throw new InvalidOperationException($"PayPal: '{alpha}' is not a currency PayPal settles in.");
    }

    private string Require(string key)
    {
        // Blank or whitespace-only values count as missing, as GetStatusAsync relies on.
        var value = GetConfig(key);

        return string.IsNullOrWhiteSpace(value)
            ? throw new InvalidOperationException($"PayPal: '{key}' setting is required.")
            : value;
    }
}

// The outcome of settling a PayPal order, with the link the payer must follow when
// PayPal asks for further action on it.
internal sealed record PayPalSettlement(GatewayPaymentStatus Status, string? ActionUrl);
