using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.PayPal.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.PayPal.Domain;
using Renrelia.Hostpanel.Plugins.PayPal.Domain.Webhooks;
using Renrelia.Hostpanel.Plugins.PayPal.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.PayPal.Infrastructure.Dtos;
using Renrelia.Hostpanel.Plugins.PayPal.Infrastructure.Exceptions;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.PayPal.Infrastructure;

/// <summary>
/// The plugin's PayPal REST client, bound to the configuration it was built with.
///
/// Every public method throws <see cref="PayPalApiException"/> for anything short of a definite answer. A 422
/// is an answer rather than a failure only in <see cref="ChargePaymentTokenAsync"/>, where a declined vaulted
/// payment goes back to the caller as <c>null</c>. A 404 is an answer for the reads by id that return
/// <c>null</c> for an unknown resource, such as <see cref="GetPaymentTokenAsync"/>.
/// </summary>
internal sealed class PayPalApiClient : IPayPalApi
{
    private const string BearerScheme = "Bearer";
    private const string BasicScheme = "Basic";

    private const string RequestIdHeader = "PayPal-Request-Id";
    private const string PreferHeader = "Prefer";

    // Asks PayPal for the full representation rather than a minimal acknowledgement.
    private const string ReturnRepresentation = "return=representation";
    private const string ClientCredentialsGrant = "client_credentials";
    private const int UnauthorizedStatus = 401;

    // What PayPal answers when it declines an order rather than finding fault with the call: a vaulted
    // payment token the customer declined, or has since withdrawn. The fallback chain reads that as "try the
    // next token", so it is a result, not a failure.
    private const int UnprocessableStatus = 422;
    private const int NotFoundStatus = 404;

    // How far this reads a customer's token list. A page is five tokens, so this is one hundred saved accounts.
    // It stops one misbehaving account from being paged through without end.
    private const int MaxTokenPages = 20;

    // How many resolved disputes about a capture are read in detail.
    private const int MaxDisputesRead = 10;
    private const string ResolvedDispute = "RESOLVED";

    // What PayPal's signature verification answers for a genuine signature.
    private const string VerificationSuccess = "SUCCESS";

    // Far more than any PayPal answer needs, so one response cannot fill the panel's memory.
    private const int MaxBodyBytes = 1024 * 1024;

    private readonly HttpClient _http;

    // The SDK's bounded send and read rather than an unbounded ReadAsStringAsync. The time provider drives
    // token caching.
    private readonly PluginHttp _pluginHttp;
    private readonly PayPalClientOptions _options;
    private readonly ILogger _logger;
    private readonly TimeProvider _time;

    // Serialised so that concurrent callers wait for one token rather than each fetching their own.
    private readonly SemaphoreSlim _tokenLock = new(1, 1);
    private string? _token;
    private DateTimeOffset _tokenValidUntil;

    // How soon before PayPal's stated expiry the cached credential is replaced. A request holding a token
    // that expires on the way to PayPal costs one retry through the 401 path below, so the margin is small
    // rather than zero.
    private static readonly TimeSpan TokenSafetyMargin = TimeSpan.FromSeconds(60);

    // One ceiling for every call, so that a slow or hostile endpoint surfaces as a failure rather than a
    // request that never returns.
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Shared by every parse. Property names match regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public PayPalApiClient(HttpClient http, PayPalClientOptions options, ILogger logger, TimeProvider? time = null)
    {
        // The client's own timeout is left alone; RequestTimeout bounds each call.
        _http = http;
        _options = options;
        _logger = logger;
        _time = time ?? TimeProvider.System;
        // One time provider serves both the token expiry checks and PluginHttp.
        _pluginHttp = new PluginHttp(_time);
    }

    public async Task<PayPalOrder> CreateOrderAsync(
        PaymentInstruction instruction,
        PayPalCurrency currency,
        string? brandName,
        string requestId,
        CancellationToken ct)
    {
        var body = PayPalRequests.CreateOrder(instruction, currency, brandName);
        var text = await SendAuthorizedAsync(HttpMethod.Post, PayPalEndpoints.Orders, "create order", body, requestId, fullRepresentation: false, ct);
        return Read<PayPalOrderWire>(text, "create order").ToDomain();
    }

    public async Task<PayPalOrder> GetOrderAsync(string orderId, CancellationToken ct)
    {
        var text = await SendAuthorizedAsync(HttpMethod.Get, PayPalEndpoints.Order(orderId), "show order", null, requestId: null, fullRepresentation: false, ct);
        return Read<PayPalOrderWire>(text, "show order").ToDomain();
    }

    public async Task<PayPalOrder> CaptureOrderAsync(string orderId, CancellationToken ct)
    {
        // The request id comes from the order id, so every capture of one order sends the same id.
        // The full representation brings the capture details back in this response.
        var text = await SendAuthorizedAsync(
            HttpMethod.Post,
            PayPalEndpoints.CaptureOrder(orderId),
            "capture order",
            jsonBody: "{}",
            PayPalRequestIds.ForCapture(orderId),
            fullRepresentation: true,
            ct);
        return Read<PayPalOrderWire>(text, "capture order").ToDomain();
    }

    public async Task<PayPalCapture> GetCaptureAsync(string captureId, CancellationToken ct)
    {
        var text = await SendAuthorizedAsync(
            HttpMethod.Get,
            PayPalEndpoints.Capture(captureId),
            "show capture",
            null,
            requestId: null,
            fullRepresentation: false,
            ct);
        return Read<PayPalCaptureWire>(text, "show capture").ToDomain();
    }

    public async Task<PayPalRefund> RefundCaptureAsync(
        string captureId,
        PayPalCurrency currency,
        long amountMinor,
        string requestId,
        CancellationToken ct)
    {
        var body = PayPalRequests.Refund(currency, amountMinor);
        var text = await SendAuthorizedAsync(
            HttpMethod.Post,
            PayPalEndpoints.RefundCapture(captureId),
            "refund capture",
            body,
            requestId,
            fullRepresentation: false,
            ct);
        return Read<PayPalRefundWire>(text, "refund capture").ToDomain();
    }

    public async Task<PayPalRefund> GetRefundAsync(string refundId, CancellationToken ct)
    {
        var text = await SendAuthorizedAsync(
            HttpMethod.Get,
            PayPalEndpoints.Refund(refundId),
            "show refund",
            null,
            requestId: null,
            fullRepresentation: false,
            ct);
        return Read<PayPalRefundWire>(text, "show refund").ToDomain();
    }

    public async Task<PayPalSetupToken> CreateSetupTokenAsync(
        string customerId,
        string returnUrl,
        string? brandName,
        string requestId,
        CancellationToken ct)
    {
        var body = PayPalRequests.SetupToken(customerId, returnUrl, brandName);
        var text = await SendAuthorizedAsync(
            HttpMethod.Post,
            PayPalEndpoints.SetupTokens,
            "create setup token",
            body,
            requestId,
            fullRepresentation: false,
            ct);
        return Read<PayPalSetupTokenWire>(text, "create setup token").ToDomain();
    }

    public async Task<PayPalSetupToken?> GetSetupTokenAsync(string setupTokenId, CancellationToken ct)
    {
        var text = await SendOrNullWhenUnknownAsync(HttpMethod.Get, PayPalEndpoints.SetupToken(setupTokenId), "show setup token", ct);
        return text is null ? null : Read<PayPalSetupTokenWire>(text, "show setup token").ToDomain();
    }

    public async Task<PayPalPaymentToken> CreatePaymentTokenAsync(string setupTokenId, string requestId, CancellationToken ct)
    {
        var body = PayPalRequests.PaymentTokenFromSetup(setupTokenId);
        var text = await SendAuthorizedAsync(
            HttpMethod.Post,
            PayPalEndpoints.PaymentTokens,
            "create payment token",
            body,
            requestId,
            fullRepresentation: false,
            ct);
        return Read<PayPalPaymentTokenWire>(text, "create payment token").ToDomain();
    }

    public async Task<PayPalPaymentToken?> GetPaymentTokenAsync(string paymentTokenId, CancellationToken ct)
    {
        var text = await SendOrNullWhenUnknownAsync(HttpMethod.Get, PayPalEndpoints.PaymentToken(paymentTokenId), "show payment token", ct);
        return text is null ? null : Read<PayPalPaymentTokenWire>(text, "show payment token").ToDomain();
    }

    public async Task<IReadOnlyList<PayPalPaymentToken>> ListPaymentTokensAsync(string customerId, CancellationToken ct)
    {
        var tokens = new List<PayPalPaymentToken>();
        // Pages are counted from one.
        for (var page = 1; page <= MaxTokenPages; page++)
        {
            var text = await SendAuthorizedAsync(
                HttpMethod.Get,
                PayPalEndpoints.PaymentTokensOf(customerId, page),
                "list payment tokens",
                null,
                requestId: null,
                fullRepresentation: false,
                ct);
            var list = Read<PayPalPaymentTokenListWire>(text, "list payment tokens");
            // A null token list counts as empty. Entries that are not PayPal-account tokens, or
            // that have no id, are left out.
            tokens.AddRange((list.PaymentTokens ?? [])
                .Where(t => t.IsPayPalAccount && !string.IsNullOrEmpty(t.Id))
                .Select(t => t.ToDomain()));
            // A total page count of one or less ends the listing after the first page. Beyond
            // MaxTokenPages the loop stops, and tokens on later pages are not returned.
            if (page >= list.TotalPages)
            {
                break;
            }
        }

        return tokens;
    }

    /// <summary>
    /// Any failure other than 404 propagates.
    /// </summary>
    public async Task DeletePaymentTokenAsync(string paymentTokenId, CancellationToken ct)
    {
        // A token that is already gone is the outcome the call asked for.
        await SendOrNullWhenUnknownAsync(HttpMethod.Delete, PayPalEndpoints.PaymentToken(paymentTokenId), "delete payment token", ct);
    }

    public async Task<PayPalOrder?> ChargePaymentTokenAsync(
        string paymentTokenId,
        PayPalCurrency currency,
        long amountMinor,
        string invoiceReference,
        string returnUrl,
        string requestId,
        CancellationToken ct)
    {
        var body = PayPalRequests.VaultedOrder(paymentTokenId, currency, amountMinor, invoiceReference, returnUrl);
        // Only a 422 becomes null. Any other failure, 404 included, propagates as
        // PayPalApiException.
        try
        {
            var text = await SendAuthorizedAsync(
                HttpMethod.Post,
                PayPalEndpoints.Orders,
                "charge payment token",
                body,
                requestId,
                fullRepresentation: true,
                ct);
            return Read<PayPalOrderWire>(text, "charge payment token").ToDomain();
        }
        catch (PayPalApiException e) when (e.HttpStatus == UnprocessableStatus)
        {
            // The token's customer declined, or the owner no longer has it. That is the customer's outcome,
            // not a fault, and the caller decides how to go on.
            return null;
        }
    }

    public async Task<bool> HasBuyerFavourDisputeAsync(string captureId, CancellationToken ct)
    {
        // Only a 404 reads as no dispute. Any other failure propagates.
        var text = await SendOrNullWhenUnknownAsync(HttpMethod.Get, PayPalEndpoints.DisputesAbout(captureId), "list disputes", ct);

        // A capture with no record by that id has no buyer-favour dispute.
        if (text is null)
        {
            return false;
        }

        var listing = Read<PayPalDisputeListWire>(text, "list disputes");

        // Only resolved disputes are read in detail. One counts when it was resolved in the buyer's favour and
        // names this capture among its disputed transactions.
        var resolved = (listing.Items ?? [])
            .Where(d => !string.IsNullOrEmpty(d.DisputeId) && string.Equals(d.Status, ResolvedDispute, StringComparison.Ordinal))
            .Take(MaxDisputesRead);
        // Each summary costs one more call. A failed detail read, 404 included, propagates rather
        // than skipping that dispute.
        foreach (var summary in resolved)
        {
            var detail = Read<PayPalDisputeWire>(
                await SendAuthorizedAsync(HttpMethod.Get, PayPalEndpoints.Dispute(summary.DisputeId!), "show dispute", null, null, false, ct),
                "show dispute");
            if (!string.Equals(detail.DisputeOutcome?.OutcomeCode, PayPalDisputeOutcomes.ResolvedBuyerFavour, StringComparison.Ordinal))
            {
                continue;
            }

            // Matched by the seller's transaction id, which is the capture's id.
            if (detail.DisputedTransactions?.Any(t => string.Equals(t.SellerTransactionId, captureId, StringComparison.Ordinal)) is true)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>A read by id for a resource PayPal names as unknown is an answer rather than a failure.</summary>
    private async Task<string?> SendOrNullWhenUnknownAsync(HttpMethod method, string path, string operation, CancellationToken ct)
    {
        try
        {
            return await SendAuthorizedAsync(method, path, operation, null, null, false, ct);
        }
        catch (PayPalApiException e) when (e.HttpStatus == NotFoundStatus)
        {
            return null;
        }
    }

    // ===================================================================
    // Admin-save connection test
    // ===================================================================

    public async Task VerifyCredentialsAsync(CancellationToken ct)
    {
        // Forced, so a save against the wrong mode cannot be answered from a token an earlier one fetched.
        await GetTokenAsync(forceNew: true, ct);
    }

    public async Task<bool> VerifyWebhookSignatureAsync(
        string webhookId,
        PayPalWebhookDelivery delivery,
        CancellationToken ct)
    {
        // PayPal has nothing to check a signature against without the endpoint's id, and a delivery without
        // its signature headers, or whose certificate is not on a PayPal HTTPS host, is not shown to PayPal.
        if (string.IsNullOrWhiteSpace(webhookId) || !delivery.HasSignatureHeaders || !PayPalHosts.IsPayPalHttpsUrl(delivery.CertUrl))
        {
            return false;
        }

        string body;
        try
        {
            body = PayPalRequests.VerifyWebhook(webhookId, delivery);
        }
        catch (Exception e) when (e is JsonException or ArgumentException or InvalidOperationException)
        {
            // A delivery that cannot be put into a verification request is not PayPal's.
            return false;
        }

        // A failed verification call throws rather than returning false, so a failed call is never
        // read as a rejected signature.
        var text = await SendAuthorizedAsync(
            HttpMethod.Post,
            PayPalEndpoints.VerifyWebhookSignature,
            "verify webhook signature",
            body,
            requestId: null,
            fullRepresentation: false,
            ct);
        var verification = Read<PayPalVerifyWire>(text, "verify webhook signature");

        // Only the exact "SUCCESS" counts. A missing status, or one in other casing, gives false.
        return string.Equals(verification.VerificationStatus, VerificationSuccess, StringComparison.Ordinal);
    }

    // ===================================================================
    // Transport
    // ===================================================================

    /// <summary>
    /// One call, made with a valid token, and retried once over a freshly fetched one when PayPal says the
    /// token itself is what failed.
    ///
    /// A second rejection propagates rather than looping. If PayPal refuses a token it just issued, the
    /// credential pair is wrong and retrying has nothing to say.
    /// </summary>
    private async Task<string> SendAuthorizedAsync(
        HttpMethod method,
        string path,
        string operation,
        string? jsonBody,
        string? requestId,
        bool fullRepresentation,
        CancellationToken ct)
    {
        var attempt = 0;
        while (true)
        {
            // The token is taken inside the loop. After the rejected token is dropped, the second
            // pass fetches a new one, or picks up one another caller has already fetched in its
            // place. A 401 from the token endpoint itself is raised here, outside the retry
            // filter, so it propagates at once.
            var token = await GetTokenAsync(forceNew: false, ct);
            // A fresh request message is built on each pass, since one HttpRequestMessage cannot
            // be sent twice. The retry carries the same request id, headers and body as the first
            // attempt.
            using var request = NewRequest(method, path);
            request.Headers.Authorization = new AuthenticationHeaderValue(BearerScheme, token);

            if (requestId is not null)
            {
                // The header is added without validation, so the caller's id goes out as given.
                request.Headers.TryAddWithoutValidation(RequestIdHeader, requestId);
            }

            if (fullRepresentation)
            {
                request.Headers.TryAddWithoutValidation(PreferHeader, ReturnRepresentation);
            }

            if (jsonBody is not null)
            {
                request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            }

            try
            {
                return await SendAsync(request, operation, ct);
            }
            catch (PayPalApiException e) when (e.HttpStatus == UnauthorizedStatus && attempt == 0)
            {
                // Only the token this request used is dropped. If a concurrent caller has already
                // replaced it, the newer token stays cached.
                await InvalidateTokenAsync(token, ct);
            }

            // After the first pass the 401 filter no longer matches, so a second rejection
            // propagates out of the next try.
            attempt++;
        }
    }

    // ===================================================================
    // OAuth2 client-credentials token cache
    // ===================================================================

    /// <summary>
    /// The single credential in use, fetched over Basic auth of the configured pair and cached until shortly
    /// before it expires. A failure to fetch it is reported as the "get access token" operation.
    /// </summary>
    private async Task<string> GetTokenAsync(bool forceNew, CancellationToken ct)
    {
        // The wait stays outside the try. A wait cancelled before the lock is taken therefore
        // never releases a lock this call does not hold.
        await _tokenLock.WaitAsync(ct);
        try
        {
            // forceNew skips the cached token but still replaces it, so later calls use the token
            // it fetched. A null token, as InvalidateTokenAsync leaves it, always leads to a new
            // fetch. A failed fetch leaves the previous token and expiry in place.
            if (!forceNew && _token is not null && _time.GetUtcNow() < _tokenValidUntil)
            {
                return _token;
            }

            using var request = NewRequest(HttpMethod.Post, PayPalEndpoints.Token);
            // The pair is joined as ClientId:ClientSecret, UTF-8 encoded, then Base64 encoded.
            // "id" and "secret" give "aWQ6c2VjcmV0".
            var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes(_options.ClientId + ':' + _options.ClientSecret));
            request.Headers.Authorization = new AuthenticationHeaderValue(BasicScheme, basic);
            request.Content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("grant_type", ClientCredentialsGrant),
            });

            var text = await SendAsync(request, "get access token", ct);
            var body = Read<PayPalTokenWire>(text, "get access token");
            if (string.IsNullOrEmpty(body.AccessToken))
            {
                // A successful answer without a token fails by name rather than handing every later call a
                // blank Bearer header.
                throw new PayPalApiException("get access token", 0, null, null, null);
            }

            _token = body.AccessToken;
            // The expiry is pulled forward by the safety margin. An expires_in of 32400 seconds
            // caches the token for 32340. An expires_in of 60 or less leaves it already expired,
            // so each call fetches a fresh one.
            _tokenValidUntil = _time.GetUtcNow().AddSeconds(body.ExpiresIn) - TokenSafetyMargin;
            return _token;
        }
        finally
        {
            _tokenLock.Release();
        }
    }

    /// <summary>Drops the cached token only if it is still the one that was rejected.</summary>
    private async Task InvalidateTokenAsync(string rejected, CancellationToken ct)
    {
        await _tokenLock.WaitAsync(ct);
        try
        {
            if (string.Equals(_token, rejected, StringComparison.Ordinal))
            {
                _token = null;
            }
        }
        finally
        {
            _tokenLock.Release();
        }
    }

    // ===================================================================
    // Request building and execution
    // ===================================================================

    private HttpRequestMessage NewRequest(HttpMethod method, string path) =>
        new(method, new Uri(PayPalEndpoints.BaseAddress(_options.Mode) + path))
        {
            // Each path is appended to the mode's host by plain concatenation, so every path
            // starts with a slash. The mode is read on every request, token fetches included.
            Headers = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } },
        };

    private async Task<string> SendAsync(HttpRequestMessage request, string operation, CancellationToken ct)
    {
        try
        {
            using var response = await _pluginHttp.SendAsync(_http, request, RequestTimeout, ct);

            // The answer must come from the host the request was sent to.
            PluginHttp.EnsureFinalHost(response, request.RequestUri);

            // The body is read within the size bound whatever the status, because a failure's body
            // carries the error name and debug id.
            var body = await _pluginHttp.ReadBoundedAsync(response, MaxBodyBytes, RequestTimeout, ct);
            var text = Encoding.UTF8.GetString(body);
            if (response.IsSuccessStatusCode)
            {
                return text;
            }

            throw Failure(operation, (int)response.StatusCode, text);
        }
        catch (PluginHttpException e)
        {
            // PayPal's answer did not arrive, so there is no status to report, and zero stands for that.
            _logger.LogWarning("PayPal {Operation} got no usable answer from PayPal: {Fault}", operation, e.Fault);
            // Status zero marks an answer that never arrived. It also marks a body that could not
            // be parsed and a token answer without a token. The 401, 404 and 422 filters never
            // match zero, so such failures are neither retried nor turned into null.
            throw new PayPalApiException(operation, 0, null, null, e);
        }
    }

    /// <summary>
    /// The failure PayPal describes, when its body said so, and a body-less one otherwise.
    ///
    /// Only the error name and the debug id are kept and logged; PayPal's human-readable message and details
    /// stay out of the log. The name is read from <c>name</c>, or from <c>error</c> where an endpoint spells
    /// it that way.
    /// </summary>
    private PayPalApiException Failure(string operation, int httpStatus, string text)
    {
        string? name = null;
        string? debugId = null;
        try
        {
            // A JSON null, or a body without these fields, leaves both null, and the exception
            // carries the status alone.
            var error = JsonSerializer.Deserialize<PayPalErrorWire>(text, JsonOptions);
            name = error?.Name ?? error?.Error;
            debugId = error?.DebugId;
        }
        catch (JsonException)
        {
            // Not PayPal's JSON. The status is the whole report.
        }

        _logger.LogWarning(
            "PayPal {Operation} answered HTTP {Status} {ErrorName} (debug id {DebugId})",
            operation, httpStatus, name, debugId);
        return new PayPalApiException(operation, httpStatus, name, debugId, null);
    }

    private static T Read<T>(string text, string operation)
        where T : class
    {
        try
        {
            var parsed = JsonSerializer.Deserialize<T>(text, JsonOptions);
            // A body of JSON null parses to null and fails the same way as malformed JSON, with
            // status zero.
            return parsed ?? throw new PayPalApiException(operation, 0, null, null, null);
        }
        catch (JsonException e)
        {
            throw new PayPalApiException(operation, 0, null, null, e);
        }
    }
}
