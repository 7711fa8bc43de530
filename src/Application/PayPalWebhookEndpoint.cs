using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Host;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.PayPal.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.PayPal.Domain.Enums;
using Renrelia.Hostpanel.Plugins.PayPal.Domain.Webhooks;
using Renrelia.Hostpanel.Plugins.PayPal.Infrastructure.Exceptions;
using Microsoft.Extensions.Logging;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.PayPal.Application;

/// <summary>
/// Receives PayPal's webhook deliveries, has PayPal verify them, ignores redeliveries and asks the host to read the named order back.
/// </summary>
internal sealed class PayPalWebhookEndpoint
{
    /// <summary>
    /// Public path of the plugin hook that receives PayPal's deliveries.
    /// </summary>
    public const string Route = "/webhook";

    /// <summary>
    /// Content type used by this plugin's plain-text replies.
    /// </summary>
    private const string TextPlain = "text/plain; charset=utf-8";

    /// <summary>
    /// Body returned to PayPal after accepting or deliberately ignoring a delivery.
    /// </summary>
    private const string Acknowledged = "OK";

    /// <summary>
    /// Body returned when PayPal refuses the signature on a delivery, which makes it retry.
    /// </summary>
    private const string Refused = "Invalid signature";

    /// <summary>
    /// Body returned when the verification credentials have not been saved, which makes PayPal retry.
    /// </summary>
    private const string NotConfigured = "Webhook is not configured";

    /// <summary>
    /// Body returned when PayPal could not be reached to verify.
    /// </summary>
    private const string Unavailable = "Verification is unavailable";

    /// <summary>
    /// Derived key prefix that records event ids for deduplication, expiring after a week.
    /// </summary>
    private const string EventKeyPrefix = "paypal:event:";

    /// <summary>
    /// How long an event id is kept.
    /// </summary>
    private static readonly TimeSpan EventRetention = TimeSpan.FromDays(7);

    /// <summary>
    /// Verifier of PayPal deliveries, or null when webhook_id is not set, which makes this object answer 400 NotConfigured.
    /// </summary>
    private readonly IPayPalWebhookVerifier? _verifier;

    /// <summary>
    /// Reader that parses PayPal deliveries.
    /// </summary>
    private readonly IPayPalWebhookEventReader _reader;

    /// <summary>
    /// Resolves the PayPal API client.
    /// </summary>
    private readonly Func<IPayPalApi?> _client;

    /// <summary>
    /// Logger that records refused or skipped external events.
    /// </summary>
    private readonly ILogger _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="PayPalWebhookEndpoint"/> class.
    /// </summary>
    /// <param name="verifier">
    /// Verifier of PayPal deliveries, or null when webhook_id is not set, which makes this object answer 400 NotConfigured.
    /// </param>
    /// <param name="reader">
    /// The parser for PayPal deliveries.
    /// </param>
    /// <param name="client">
    /// The resolver for the PayPal API client.
    /// </param>
    /// <param name="logger">
    /// Logger that records refused or skipped external events.
    /// </param>
    public PayPalWebhookEndpoint(IPayPalWebhookVerifier? verifier, IPayPalWebhookEventReader reader, Func<IPayPalApi?> client, ILogger logger)
    {
        _verifier = verifier;
        _reader = reader;
        _client = client;
        _logger = logger;
    }

    /// <summary>
    /// Handles a PayPal webhook POST request from the host and returns the plugin response.
    /// </summary>
    /// <param name="call">
    /// Request context supplied by the host containing the area, method, route, headers, body, store, and host API.
    /// </param>
    /// <param name="ct">
    /// Cancellation token correlated with the outer host request or task.
    /// </param>
    public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(call);
        // Any other area, method or route gets a 404 and never reaches verification.
        if (call.Area != PluginArea.ExternalEvent || call.Method != PluginRouteMethod.Post || call.Route != Route) { return PluginReply.Problem(404, "route_not_found"); }

        if (_verifier == null)
        {
            // Without webhook_id no delivery can be verified.
            _logger.LogWarning("A PayPal webhook arrived but webhook_id is not set, so it cannot be verified");
            return Text(400, NotConfigured);
        }

        Dictionary<string, string> headers = FirstValues(call.Headers);
        // The body is decoded once, and the same text is both verified and later parsed, so the
        // event acted on is the one that was verified.
        string body = Encoding.UTF8.GetString(call.Body.Span);

        // Verification asks PayPal whether the delivery really came from it.
        PayPalWebhookDelivery delivery = PayPalWebhookDelivery.FromHeaders(headers, body);
        PayPalWebhookVerdict verdict = await _verifier.VerifyAsync(delivery, ct);
        // An unreachable verifier gets a 500, which keeps it apart from a refused signature.
        // Neither one is acknowledged.
        if (verdict == PayPalWebhookVerdict.Unavailable) { return Text(500, Unavailable); }
        if (verdict != PayPalWebhookVerdict.Verified)
        {
            // Refused: PayPal retries a refused delivery.
            _logger.LogWarning("A PayPal webhook delivery failed signature verification and was ignored");
            return Text(400, Refused);
        }

        PayPalWebhookEvent? @event = _reader.Parse(delivery.Body);
        string? eventId = @event?.Id;
        // A verified delivery that cannot be used is acknowledged with 200 and nothing is
        // recorded. This covers a missing id, an unknown event type, or an id that makes an
        // invalid store key.
        if (eventId is not { Length: > 0 } || !PayPalWebhookEventTypes.IsKnown(@event!.EventType) || !PluginStoreKeys.IsValidKey(EventKeyPrefix + eventId)) { return Text(200, Acknowledged); }

        // Deduplication runs only after verification, so an unverified delivery can never claim an
        // event id and make the genuine one look like a redelivery.
        if (!await IsFirstDeliveryAsync(call.Store, @event, eventId, ct))
        {
            _logger.LogInformation("PayPal event {EventId} was delivered again and is ignored", eventId);
            return Text(200, Acknowledged);
        }

        // Disputes and capture reversals or denials are logged as warnings; every other event is
        // logged as information.
        LogLevel level = RequiresAttention(@event.EventType) ? LogLevel.Warning : LogLevel.Information;
        _logger.Log(
            level,
            "PayPal event {EventId} verified: {EventType} implies {State} for order {OrderId}, reason {Reason}",
            eventId,
            @event.EventType,
            @event.State,
            @event.GatewayOrderId,
            @event.Reason);

        try
        {
            // The order is taken from the event when it can be read there, and only worked out here when it cannot: a resolved dispute
            // names its capture and not the order that capture was taken for.
            string? gatewayOrderId = @event.GatewayOrderId ?? await FindOrderIdAsync(@event, eventId, ct);

            // A null order id, or a host without the payment interface, means nothing is requested,
            // yet the delivery is still acknowledged.
            await RequestOrderReadAsync(call.Host, gatewayOrderId, eventId, ct);
        }
        catch when (call.Store is IPluginStoreAdvanced advanced)
        {
            // A delivery cancelled or failed after its event was recorded is forgotten again, so
            // PayPal's retry of it is not taken for a redelivery.
            await advanced.RemoveAsync(EventKeyPrefix + eventId, CancellationToken.None);
            throw;
        }

        return Text(200, Acknowledged);
    }

    /// <summary>
    /// Finds the order of a dispute by the capture it is for.
    /// </summary>
    /// <param name="event">
    /// Dispute event PayPal has reported as resolved.
    /// </param>
    /// <param name="eventId">
    /// PayPal event id, used in the log.
    /// </param>
    /// <param name="ct">
    /// Cancels the call to PayPal.
    /// </param>
    /// <remarks>
    /// A resolved dispute names its capture and not the order that capture was taken for, so the order is looked up through the capture.
    /// A lookup PayPal did not answer, or answered with a server error, propagates so that the delivery is retried; any other
    /// failed lookup is logged and gives null.
    /// </remarks>
    private async Task<string?> FindOrderIdAsync(PayPalWebhookEvent @event, string eventId, CancellationToken ct)
    {
        // Only a resolved dispute with a capture id is looked up. Other events without an order id
        // give null.
        if (@event.EventType != PayPalWebhookEventTypes.DisputeResolved || string.IsNullOrWhiteSpace(@event.CaptureId)) { return null; }

        try
        {
            // Cancellation propagates, and so does a failure that may not recur (no answer, or a
            // server error), so that PayPal retries the delivery. Any other failure, including a
            // null from the client resolver, is logged and gives null.
            return (await _client()!.GetCaptureAsync(@event.CaptureId!, ct)).OrderId;
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not PayPalApiException { HttpStatus: 0 or >= 500 })
        {
            _logger.LogWarning("The order of the dispute in PayPal event {EventId} could not be found: {ExceptionType}", eventId, ex.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Asks the host to read the order back; only verified events reach this path, and a failure is logged.
    /// </summary>
    /// <param name="host">Host API from the call, which exposes the read-back interface only when the host supports it.</param>
    /// <param name="gatewayOrderId">PayPal order id whose state must be refreshed.</param>
    /// <param name="eventId">PayPal event id, used in the log.</param>
    /// <param name="ct">Cancels the call to the host.</param>
    private async Task RequestOrderReadAsync(IPluginHostApi host, string? gatewayOrderId, string eventId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(gatewayOrderId) || host is not IPluginHostPaymentApi payment) { return; }

        try
        {
            await payment.RequestOrderReadAsync(gatewayOrderId, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A host failure is logged only, so the delivery is still answered 200.
            _logger.LogWarning("The host did not take the request to read the order of PayPal event {EventId}: {ExceptionType}", eventId, ex.GetType().Name);
        }
    }

    /// <summary>
    /// Reports whether this is the first accepted delivery of the event.
    /// </summary>
    /// <remarks>
    /// A host whose store cannot expire keys gets no record, so every delivery there counts as the first. A full store is logged
    /// and the delivery counts as the first as well.
    /// </remarks>
    /// <param name="store">Per-plugin store.</param>
    /// <param name="event">Verified event whose fields are kept with the record.</param>
    /// <param name="eventId">PayPal event id used as the key.</param>
    /// <param name="ct">Cancels the store call.</param>
    private async Task<bool> IsFirstDeliveryAsync(IPluginStore store, PayPalWebhookEvent @event, string eventId, CancellationToken ct)
    {
        if (store is not IPluginStoreAdvanced advanced)
        {
            _logger.LogWarning("The host's plugin store cannot expire keys, so PayPal events are not recorded and a redelivery is not detected");
            return true;
        }

        try
        {
            // False means the key already exists, which marks a redelivery. The stored value joins
            // type, state and order id with semicolons, for example "type;state;" when there is no
            // order id.
            return await advanced.SetIfAbsentAsync(EventKeyPrefix + eventId, $"{@event.EventType};{@event.State};{@event.GatewayOrderId}", EventRetention, ct);
        }
        catch (PluginStoreQuotaException)
        {
            // Processing does not depend on the record being there, so a full store is logged rather than allowed to fail the delivery, which PayPal would then retry.
            _logger.LogWarning("The plugin store is full, so PayPal event {EventId} is not recorded", eventId);
            return true;
        }
    }

    /// <summary>
    /// Marks the dispute and capture reversal or denial events, which are logged as warnings.
    /// </summary>
    /// <param name="eventType">The PayPal event type being inspected.</param>
    private static bool RequiresAttention(string eventType)
    {
        return eventType is PayPalWebhookEventTypes.DisputeCreated
            or PayPalWebhookEventTypes.DisputeUpdated
            or PayPalWebhookEventTypes.DisputeResolved
            or PayPalWebhookEventTypes.CaptureReversed
            or PayPalWebhookEventTypes.CaptureDenied;
    }

    /// <summary>
    /// Keeps the first value of each header so that a repeated header cannot decide which copy
    /// gets signed.
    /// </summary>
    /// <param name="headers">Headers exactly as the host forwarded them.</param>
    private static Dictionary<string, string> FirstValues(IReadOnlyDictionary<string, IReadOnlyList<string>> headers)
    {
        // Names compare case-insensitively, so "PAYPAL-TRANSMISSION-ID" and
        // "paypal-transmission-id" collapse into one entry and the first one seen wins.
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
        foreach ((string name, IReadOnlyList<string> items) in headers)
        {
            // A header with no values is left out entirely.
            if (items.Count > 0) { values.TryAdd(name, items[0]); }
        }

        return values;
    }

    /// <summary>
    /// Converts a text into a response body that the host delivers unchanged.
    /// </summary>
    /// <param name="status">Status code PayPal gets.</param>
    /// <param name="body">Reply body, kept short so that PayPal has nothing worth storing.</param>
    private static PluginReply Text(int status, string body)
    {
        return PluginReply.Raw(status, Encoding.UTF8.GetBytes(body), TextPlain);
    }
}
