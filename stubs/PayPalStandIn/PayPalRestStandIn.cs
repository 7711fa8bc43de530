// In-memory stand-in for PayPal's REST API, which can't be reached from here. It answers the
// paths the plug-in calls on one mode's host, computing every answer from the requests it was
// sent, and plays the buyer and the dispute desk through its public methods.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

namespace PayPalStandIn;

/// <summary>One webhook delivery the stand-in queued: the body and the five PAYPAL-* headers.</summary>
public sealed record StandInDelivery(string EventType, IReadOnlyDictionary<string, string> Headers, string Body);

public sealed class PayPalRestStandIn : HttpMessageHandler
{
    private const string AuthAlgo = "HMACSHA256";
    private const string Completed = "COMPLETED";
    private const string Approved = "APPROVED";
    private const string PayerActionRequired = "PAYER_ACTION_REQUIRED";
    private const string BuyerFavour = "RESOLVED_BUYER_FAVOUR";
    private const string IdAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    private readonly string _apiHost;
    private readonly string _webHost;
    private readonly string _clientId;
    private readonly string _clientSecret;
    private readonly string _webhookId;
    /// <summary>
    /// Each instance signs with its own random key, so only this instance's
    /// verify-webhook-signature call can confirm its deliveries; PayPal signs its webhooks with a
    /// certificate that any receiver can check.
    /// </summary>
    private readonly byte[] _signingKey = RandomNumberGenerator.GetBytes(32);
    private readonly object _gate = new();

    private readonly HashSet<string> _accessTokens = [];
    private readonly Dictionary<string, (HttpStatusCode Status, string Body)> _answered = [];
    private readonly Dictionary<string, Order> _orders = [];
    private readonly Dictionary<string, JsonObject> _captures = [];
    private readonly Dictionary<string, decimal> _refunded = [];
    private readonly Dictionary<string, JsonObject> _refunds = [];
    private readonly Dictionary<string, JsonObject> _setupTokens = [];
    private readonly OrderedDictionary<string, JsonObject> _paymentTokens = [];
    private readonly Dictionary<string, JsonObject> _disputes = [];
    private readonly List<StandInDelivery> _deliveries = [];
    private bool _declineNext;

    public PayPalRestStandIn(string clientId, string clientSecret, string webhookId, bool live = false)
    {
        _clientId = clientId;
        _clientSecret = clientSecret;
        _webhookId = webhookId;
        _apiHost = live ? "api-m.paypal.com" : "api-m.sandbox.paypal.com";
        _webHost = live ? "www.paypal.com" : "www.sandbox.paypal.com";
    }

    /// <summary>The buyer approves the order on PayPal's site.</summary>
    public void ApproveOrder(string orderId) => Buyer(() =>
    {
        var order = _orders[orderId];
        if (order.Status != PayerActionRequired)
        {
            throw new InvalidOperationException($"Order {orderId} is {order.Status}; only an order awaiting the buyer can be approved.");
        }

        order.Status = Approved;
        Queue("CHECKOUT.ORDER.APPROVED", "checkout-order", Render(order));
    });

    /// <summary>The buyer agrees on PayPal's site to save the account.</summary>
    public void ApproveSetupToken(string setupTokenId) => Buyer(() =>
    {
        var token = _setupTokens[setupTokenId];
        token["status"] = Approved;
        token["links"] = Links(("self", Api($"/v3/vault/setup-tokens/{setupTokenId}")));
    });

    /// <summary>The next capture or saved-account payment is refused with INSTRUMENT_DECLINED.</summary>
    public void DeclineNextPayment() => Buyer(() => _declineNext = true);

    /// <summary>The buyer opens a dispute about a capture; gives the dispute id.</summary>
    public string OpenDispute(string captureId)
    {
        var id = "PP-D-" + NewId(8);
        Buyer(() =>
        {
            var capture = _captures[captureId];
            _disputes[id] = new JsonObject
            {
                ["dispute_id"] = id,
                ["reason"] = "MERCHANDISE_OR_SERVICE_NOT_RECEIVED",
                ["status"] = "WAITING_FOR_SELLER_RESPONSE",
                ["dispute_amount"] = capture["amount"]!.DeepClone(),
                ["disputed_transactions"] = new JsonArray(new JsonObject { ["seller_transaction_id"] = captureId }),
            };
            Queue("CUSTOMER.DISPUTE.CREATED", "dispute", _disputes[id]);
        });
        return id;
    }

    /// <summary>PayPal decides the dispute; in the buyer's favour the whole capture goes back to the buyer.</summary>
    public void ResolveDispute(string disputeId, bool buyerFavour) => Buyer(() =>
    {
        var dispute = _disputes[disputeId];
        dispute["status"] = "RESOLVED";
        dispute["dispute_outcome"] = new JsonObject { ["outcome_code"] = buyerFavour ? BuyerFavour : "RESOLVED_SELLER_FAVOUR" };
        if (buyerFavour)
        {
            var captureId = (string)dispute["disputed_transactions"]![0]!["seller_transaction_id"]!;
            _captures[captureId]["status"] = "REFUNDED";
            _refunded[captureId] = Value(_captures[captureId]["amount"]);
        }

        Queue("CUSTOMER.DISPUTE.RESOLVED", "dispute", dispute);
    });

    /// <summary>The deliveries queued since the last call, oldest first.</summary>
    public IReadOnlyList<StandInDelivery> TakeDeliveries()
    {
        lock (_gate)
        {
            var taken = _deliveries.ToList();
            _deliveries.Clear();
            return taken;
        }
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var uri = request.RequestUri!;
        // Requests to any other host, or over plain http, throw instead of getting an error reply,
        // so a client set up for the other mode fails at once.
        if (uri.Scheme != Uri.UriSchemeHttps || uri.Host != _apiHost)
        {
            throw new HttpRequestException($"The stand-in serves only https://{_apiHost}, not {uri.Host}.");
        }

        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        (HttpStatusCode Status, string Body) answer;
        lock (_gate)
        {
            answer = Answer(request, uri, body);
        }

        return new HttpResponseMessage(answer.Status)
        {
            RequestMessage = request,
            Content = new StringContent(answer.Body, Encoding.UTF8, "application/json"),
        };
    }

    private (HttpStatusCode, string) Answer(HttpRequestMessage request, Uri uri, string body)
    {
        if (uri.AbsolutePath == "/v1/oauth2/token")
        {
            return IssueToken(request, body);
        }

        if (request.Headers.Authorization is not { Scheme: "Bearer", Parameter: { } token } || !_accessTokens.Contains(token))
        {
            return (HttpStatusCode.Unauthorized, """{"error":"invalid_token","error_description":"Token signature verification failed"}""");
        }

        // A repeated PayPal-Request-Id gets the first successful answer again and makes nothing new.
        var requestId = request.Headers.TryGetValues("PayPal-Request-Id", out var ids) ? ids.First() : null;
        if (requestId is not null && _answered.TryGetValue(requestId, out var first))
        {
            return first;
        }

        (HttpStatusCode Status, string Body) answer;
        try
        {
            answer = Route(request.Method.Method, uri, body);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or NullReferenceException or FormatException)
        {
            // A body that is not JSON, or that lacks what the call needs, is refused as PayPal does.
            answer = Error(HttpStatusCode.BadRequest, "INVALID_REQUEST");
        }

        if (requestId is not null && (int)answer.Status < 300)
        {
            _answered[requestId] = answer;
        }

        return answer;
    }

    private (HttpStatusCode, string) Route(string method, Uri uri, string body)
    {
        var path = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        var query = HttpUtility.ParseQueryString(uri.Query);
        return (method, path) switch
        {
            ("POST", ["v2", "checkout", "orders"]) => CreateOrder(JsonNode.Parse(body)!),
            ("GET", ["v2", "checkout", "orders", var id]) => _orders.TryGetValue(id, out var order) ? Ok(Render(order)) : NotFound(),
            ("POST", ["v2", "checkout", "orders", var id, "capture"]) => CaptureOrder(id),
            ("GET", ["v2", "payments", "captures", var id]) => Show(_captures, id),
            ("POST", ["v2", "payments", "captures", var id, "refund"]) => Refund(id, JsonNode.Parse(body)!),
            ("GET", ["v2", "payments", "refunds", var id]) => Show(_refunds, id),
            ("POST", ["v3", "vault", "setup-tokens"]) => CreateSetupToken(JsonNode.Parse(body)!),
            ("GET", ["v3", "vault", "setup-tokens", var id]) => Show(_setupTokens, id),
            ("POST", ["v3", "vault", "payment-tokens"]) => CreatePaymentToken(JsonNode.Parse(body)!),
            ("GET", ["v3", "vault", "payment-tokens"]) => ListPaymentTokens(query["customer_id"]!, int.Parse(query["page_size"]!), int.Parse(query["page"]!)),
            ("GET", ["v3", "vault", "payment-tokens", var id]) => Show(_paymentTokens, id),
            ("DELETE", ["v3", "vault", "payment-tokens", var id]) => DeletePaymentToken(id),
            ("GET", ["v1", "customer", "disputes"]) => ListDisputes(query["disputed_transaction_id"]!),
            ("GET", ["v1", "customer", "disputes", var id]) => Show(_disputes, id),
            ("POST", ["v1", "notifications", "verify-webhook-signature"]) => VerifySignature(body),
            _ => NotFound(),
        };
    }

    private (HttpStatusCode, string) IssueToken(HttpRequestMessage request, string body)
    {
        var pair = Convert.ToBase64String(Encoding.UTF8.GetBytes(_clientId + ":" + _clientSecret));
        if (request.Method != HttpMethod.Post || request.Headers.Authorization is not { Scheme: "Basic" } basic
            || basic.Parameter != pair || body != "grant_type=client_credentials")
        {
            return (HttpStatusCode.Unauthorized, """{"error":"invalid_client","error_description":"Client Authentication failed"}""");
        }

        var token = "A21AA" + NewId(40);
        // Each token stays valid for the life of the instance whatever expires_in says; PayPal
        // stops accepting a token once its expires_in seconds have passed.
        _accessTokens.Add(token);
        return Ok(new JsonObject { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 32400 });
    }

    private (HttpStatusCode, string) CreateOrder(JsonNode request)
    {
        // Only the first purchase unit is kept, and any later ones are dropped; PayPal takes an
        // order with several purchase units.
        var unit = request["purchase_units"]![0]!.DeepClone().AsObject();
        Value(unit["amount"]);
        var paypal = request["payment_source"]?["paypal"];
        var order = new Order(NewId(17), unit);

        if (paypal?["vault_id"] is { } vaultId)
        {
            // A saved account pays at once, with no buyer on the page.
            if (!_paymentTokens.ContainsKey((string)vaultId!))
            {
                return Error(HttpStatusCode.UnprocessableEntity, "PAYMENT_SOURCE_CANNOT_BE_USED");
            }

            if (TakeDecline())
            {
                return Error(HttpStatusCode.UnprocessableEntity, "INSTRUMENT_DECLINED");
            }

            _orders[order.Id] = order;
            Settle(order);
            return Created(Render(order));
        }

        if ((string?)paypal?["attributes"]?["vault"]?["store_in_vault"] == "ON_SUCCESS")
        {
            order.VaultCustomer = (string)paypal!["attributes"]!["customer"]!["id"]!;
        }

        _orders[order.Id] = order;
        return Created(Render(order));
    }

    private (HttpStatusCode, string) CaptureOrder(string orderId)
    {
        if (!_orders.TryGetValue(orderId, out var order))
        {
            return NotFound();
        }

        if (order.Status != Approved)
        {
            return Error(HttpStatusCode.UnprocessableEntity, order.Status == Completed ? "ORDER_ALREADY_CAPTURED" : "ORDER_NOT_APPROVED");
        }

        if (TakeDecline())
        {
            return Error(HttpStatusCode.UnprocessableEntity, "INSTRUMENT_DECLINED");
        }

        Settle(order);
        return Created(Render(order));
    }

    /// <summary>Takes the order's whole amount in one capture, and saves the account when the order asked to.</summary>
    private void Settle(Order order)
    {
        // The capture always completes at once, for the order's whole amount; PayPal can also
        // return a PENDING capture.
        var capture = new JsonObject
        {
            ["id"] = NewId(17),
            ["status"] = Completed,
            ["amount"] = order.Unit["amount"]!.DeepClone(),
            ["final_capture"] = true,
            ["supplementary_data"] = new JsonObject { ["related_ids"] = new JsonObject { ["order_id"] = order.Id } },
        };
        // Only the currency and value of the amount are the capture's; the breakdown stays with the order.
        capture["amount"]!.AsObject().Remove("breakdown");
        _captures[(string)capture["id"]!] = capture;
        order.Captures.Add((string)capture["id"]!);
        order.Status = Completed;

        if (order.VaultCustomer is not null)
        {
            order.PaymentTokenId = AddPaymentToken(order.VaultCustomer);
        }

        Queue("PAYMENT.CAPTURE.COMPLETED", "capture", capture);
    }

    private (HttpStatusCode, string) Refund(string captureId, JsonNode request)
    {
        if (!_captures.TryGetValue(captureId, out var capture))
        {
            return NotFound();
        }

        // A refund request with no amount, or with an empty body, is answered 400 here; PayPal
        // refunds the whole remaining amount of the capture when the amount is left out.
        var asked = Value(request["amount"]);
        var refunded = _refunded.GetValueOrDefault(captureId) + asked;
        if (asked <= 0 || refunded > Value(capture["amount"])
            || (string?)request["amount"]!["currency_code"] != (string?)capture["amount"]!["currency_code"])
        {
            return Error(HttpStatusCode.UnprocessableEntity, "REFUND_AMOUNT_EXCEEDED");
        }

        _refunded[captureId] = refunded;
        capture["status"] = refunded == Value(capture["amount"]) ? "REFUNDED" : "PARTIALLY_REFUNDED";
        var refund = new JsonObject
        {
            ["id"] = NewId(17),
            ["status"] = Completed,
            ["amount"] = request["amount"]!.DeepClone(),
            ["links"] = Links(("up", Api($"/v2/payments/captures/{captureId}"))),
        };
        _refunds[(string)refund["id"]!] = refund;
        Queue("PAYMENT.CAPTURE.REFUNDED", "refund", refund);
        return Created(refund);
    }

    private (HttpStatusCode, string) CreateSetupToken(JsonNode request)
    {
        var id = NewId(17);
        _setupTokens[id] = new JsonObject
        {
            ["id"] = id,
            ["customer"] = new JsonObject { ["id"] = (string)request["customer"]!["id"]! },
            ["status"] = PayerActionRequired,
            ["payment_source"] = new JsonObject { ["paypal"] = new JsonObject { ["usage_type"] = request["payment_source"]!["paypal"]!["usage_type"]?.DeepClone() } },
            ["links"] = Links(("approve", $"https://{_webHost}/agreements/approve?approval_session_id={id}")),
        };
        return Created(_setupTokens[id]);
    }

    private (HttpStatusCode, string) CreatePaymentToken(JsonNode request)
    {
        var source = request["payment_source"]!["token"]!;
        if ((string?)source["type"] != "SETUP_TOKEN" || !_setupTokens.TryGetValue((string)source["id"]!, out var setup))
        {
            return NotFound();
        }

        if ((string?)setup["status"] != Approved)
        {
            return Error(HttpStatusCode.UnprocessableEntity, "SETUP_TOKEN_NOT_APPROVED");
        }

        return Created(_paymentTokens[AddPaymentToken((string)setup["customer"]!["id"]!)]);
    }

    private string AddPaymentToken(string customerId)
    {
        var id = NewId(17);
        _paymentTokens[id] = new JsonObject
        {
            ["id"] = id,
            ["customer"] = new JsonObject { ["id"] = customerId },
            ["payment_source"] = new JsonObject { ["paypal"] = new JsonObject { ["usage_type"] = "MERCHANT" } },
        };
        Queue("VAULT.PAYMENT-TOKEN.CREATED", "payment_token", _paymentTokens[id]);
        return id;
    }

    /// <summary>
    /// Route parses page and page_size straight from the query, so a list request must carry both;
    /// PayPal fills in defaults when they are left out.
    /// </summary>
    private (HttpStatusCode, string) ListPaymentTokens(string customerId, int pageSize, int page)
    {
        var tokens = _paymentTokens.Values.Where(t => (string?)t["customer"]!["id"] == customerId).ToList();
        return Ok(new JsonObject
        {
            ["customer"] = new JsonObject { ["id"] = customerId },
            ["payment_tokens"] = new JsonArray(tokens.Skip((page - 1) * pageSize).Take(pageSize).Select(t => (JsonNode)t.DeepClone()).ToArray()),
            ["total_items"] = tokens.Count,
            ["total_pages"] = Math.Max(1, (tokens.Count + pageSize - 1) / pageSize),
        });
    }

    private (HttpStatusCode, string) DeletePaymentToken(string id)
    {
        if (!_paymentTokens.Remove(id, out var token))
        {
            return NotFound();
        }

        Queue("VAULT.PAYMENT-TOKEN.DELETED", "payment_token", token);
        return (HttpStatusCode.NoContent, "");
    }

    private (HttpStatusCode, string) ListDisputes(string captureId)
    {
        var items = _disputes.Values
            .Where(d => (string?)d["disputed_transactions"]![0]!["seller_transaction_id"] == captureId)
            .Select(d => (JsonNode)new JsonObject
            {
                ["dispute_id"] = d["dispute_id"]!.DeepClone(),
                ["reason"] = d["reason"]!.DeepClone(),
                ["status"] = d["status"]!.DeepClone(),
                ["dispute_amount"] = d["dispute_amount"]!.DeepClone(),
            });
        return Ok(new JsonObject { ["items"] = new JsonArray(items.ToArray()) });
    }

    /// <summary>SUCCESS only when the posted headers, webhook id and event text carry the stand-in's own signature.</summary>
    private (HttpStatusCode, string) VerifySignature(string body)
    {
        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;
        var expected = Sign(
            root.GetProperty("transmission_id").GetString()!,
            root.GetProperty("transmission_time").GetString()!,
            root.GetProperty("webhook_id").GetString()!,
            root.GetProperty("webhook_event").GetRawText());
        var verified = root.GetProperty("auth_algo").GetString() == AuthAlgo
            && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(root.GetProperty("transmission_sig").GetString()!));
        return Ok(new JsonObject { ["verification_status"] = verified ? "SUCCESS" : "FAILURE" });
    }

    private void Queue(string eventType, string resourceType, JsonObject resource)
    {
        var body = new JsonObject
        {
            ["id"] = "WH-" + NewId(17),
            ["event_version"] = "1.0",
            ["create_time"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            ["resource_type"] = resourceType,
            ["event_type"] = eventType,
            ["resource"] = resource.DeepClone(),
        }.ToJsonString(Indented);
        var transmissionId = Guid.NewGuid().ToString();
        var time = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        _deliveries.Add(new StandInDelivery(eventType, new Dictionary<string, string>
        {
            ["PAYPAL-AUTH-ALGO"] = AuthAlgo,
            ["PAYPAL-CERT-URL"] = Api("/v1/notifications/certs/CERT-stand-in"),
            ["PAYPAL-TRANSMISSION-ID"] = transmissionId,
            ["PAYPAL-TRANSMISSION-SIG"] = Sign(transmissionId, time, _webhookId, body),
            ["PAYPAL-TRANSMISSION-TIME"] = time,
        }, body));
    }

    /// <summary>
    /// The HMAC covers the whole event text, and the algorithm name it reports is its own; PayPal
    /// signs a CRC32 of the body with SHA256withRSA.
    /// </summary>
    private string Sign(string transmissionId, string time, string webhookId, string body) =>
        Convert.ToBase64String(HMACSHA256.HashData(_signingKey, Encoding.UTF8.GetBytes($"{transmissionId}|{time}|{webhookId}|{body}")));

    private JsonObject Render(Order order)
    {
        var unit = order.Unit.DeepClone().AsObject();
        if (order.Captures.Count > 0)
        {
            unit["payments"] = new JsonObject
            {
                ["captures"] = new JsonArray(order.Captures.Select(id => (JsonNode)_captures[id].DeepClone()).ToArray()),
            };
        }

        // The intent is always reported as CAPTURE, whatever the create request asked for, unlike
        // PayPal, which echoes the order's intent.
        var json = new JsonObject
        {
            ["id"] = order.Id,
            ["intent"] = "CAPTURE",
            ["status"] = order.Status,
            ["purchase_units"] = new JsonArray(unit),
            ["links"] = order.Status == PayerActionRequired
                ? Links(("payer-action", $"https://{_webHost}/checkoutnow?token={order.Id}"))
                : Links(("self", Api($"/v2/checkout/orders/{order.Id}"))),
        };
        if (order.PaymentTokenId is not null)
        {
            json["payment_source"] = new JsonObject
            {
                ["paypal"] = new JsonObject
                {
                    ["attributes"] = new JsonObject
                    {
                        ["vault"] = new JsonObject
                        {
                            ["id"] = order.PaymentTokenId,
                            ["status"] = "VAULTED",
                            ["customer"] = new JsonObject { ["id"] = order.VaultCustomer },
                        },
                    },
                },
            };
        }

        return json;
    }

    private void Buyer(Action act)
    {
        lock (_gate)
        {
            act();
        }
    }

    private bool TakeDecline()
    {
        var decline = _declineNext;
        _declineNext = false;
        return decline;
    }

    private string Api(string path) => $"https://{_apiHost}{path}";

    private static JsonArray Links(params (string Rel, string Href)[] links) =>
        new(links.Select(l => (JsonNode)new JsonObject { ["href"] = l.Href, ["rel"] = l.Rel, ["method"] = "GET" }).ToArray());

    /// <summary>The value of a money object; FormatException when it has none.</summary>
    private static decimal Value(JsonNode? money) =>
        decimal.Parse((string?)money?["value"] ?? throw new FormatException("No amount."), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);

    private static (HttpStatusCode, string) Show(IReadOnlyDictionary<string, JsonObject> resources, string id) =>
        resources.TryGetValue(id, out var resource) ? Ok(resource) : NotFound();

    private static (HttpStatusCode, string) Ok(JsonNode json) => (HttpStatusCode.OK, json.ToJsonString());

    private static (HttpStatusCode, string) Created(JsonNode json) => (HttpStatusCode.Created, json.ToJsonString());

    private static (HttpStatusCode, string) NotFound() => Error(HttpStatusCode.NotFound, "RESOURCE_NOT_FOUND");

    private static (HttpStatusCode, string) Error(HttpStatusCode status, string name) =>
        (status, new JsonObject { ["name"] = name, ["message"] = name, ["debug_id"] = NewId(13).ToLowerInvariant() }.ToJsonString());

    private static string NewId(int length) => RandomNumberGenerator.GetString(IdAlphabet, length);

    private sealed class Order(string id, JsonObject unit)
    {
        public string Id { get; } = id;
        public JsonObject Unit { get; } = unit;
        public string Status { get; set; } = PayerActionRequired;
        public string? VaultCustomer { get; set; }
        public string? PaymentTokenId { get; set; }
        public List<string> Captures { get; } = [];
    }
}
