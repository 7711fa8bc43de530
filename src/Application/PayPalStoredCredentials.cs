using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Renrelia.Hostpanel.Plugins.PayPal.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.PayPal.Domain;
using Renrelia.Hostpanel.Plugins.PayPal.Domain.Enums;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.PayPal.Application;

/// <summary>
/// Saved-method capability: keeps a customer's saved PayPal accounts between a payment and the next one,
/// charges them without the buyer being there, and settles the status of a charge whose reply was lost.
/// </summary>
internal sealed class PayPalStoredCredentials
{
    /// <summary>
    /// Derived key prefix that maps an idempotency key to the order PayPal created.
    /// </summary>
    private const string ChargeKeyPrefix = "paypal:charge:";

    /// <summary>
    /// Derived key prefix that maps a setup token to the payment token made from it.
    /// </summary>
    private const string SessionKeyPrefix = "paypal:session:";

    /// <summary>
    /// Derived key prefix that remembers the account a customer charges first.
    /// </summary>
    private const string DefaultKeyPrefix = "paypal:default:";

    /// <summary>
    /// Brand given to a PayPal account in a list of saved methods.
    /// </summary>
    private const string MethodBrand = "PayPal";

    /// <summary>
    /// Resolves the PayPal API client.
    /// </summary>
    private readonly Func<IPayPalApi> _client;

    /// <summary>
    /// Resolves the currency a stored charge must be made in.
    /// </summary>
    private readonly Func<PayPalCurrency> _currency;

    /// <summary>
    /// Resolves the name asked to be shown on the page where an account is saved.
    /// </summary>
    private readonly Func<string> _brandName;

    /// <summary>
    /// Brings a charge order back from PayPal and triages it.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<PayPalSettlement>> _settle;

    /// <summary>
    /// Store for the derived marker keys.
    /// </summary>
    private readonly PayPalMarkerStore _markers;

    /// <summary>
    /// Logger that records refused charges.
    /// </summary>
    private readonly ILogger _logger;

    public PayPalStoredCredentials
    (
        Func<IPayPalApi> client,
        Func<PayPalCurrency> currency,
        Func<string> brandName,
        Func<string, CancellationToken, Task<PayPalSettlement>> settle,
        PayPalMarkerStore markers,
        ILogger logger
    )
    {
        _client = client;
        _currency = currency;
        _brandName = brandName;
        _settle = settle;
        _markers = markers;
        _logger = logger;
    }

    public CredentialCustomerResult EnsureCustomer(CredentialCustomerContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // A PayPal vault customer id is the client's number, so it exists for every client before the first charge is made.
        return new CredentialCustomerResult(PayPalVaultCustomerIds.For(context.ClientReference));
    }

    public async Task<SaveMethodSession> BeginSaveMethodAsync(SaveMethodContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);

        RequireCustomer(context.CustomerRef);
        // The return address is checked before PayPal is called, so no setup token is ever created
        // for an address this method would refuse.
        if (!IsHttpsAddress(context.ReturnUrl)) { throw new ArgumentException("The return URL must be an absolute https address.", nameof(context)); }

        PayPalSetupToken token = await _client().CreateSetupTokenAsync(
            context.CustomerRef,
            context.ReturnUrl,
            _brandName(),
            PayPalRequestIds.ForSetupToken(),
            ct);

        // A session is handed back only with an id and an https PayPal page. Anything else throws
        // instead of redirecting the payer elsewhere.
        if (string.IsNullOrEmpty(token.Id) || !PayPalHosts.IsPayPalHttpsUrl(token.ApprovalUrl)) { throw new InvalidOperationException("PayPal: the save-method session has no PayPal page to send the payer to."); }

        return new SaveMethodSession(token.Id, SaveMethodMode.Redirect, null, token.ApprovalUrl);
    }

    public async Task<SavedMethodResult> CompleteSaveMethodAsync(string sessionId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);

        IPayPalApi client = _client();
        string memoryKey = SessionKeyPrefix + Digest(sessionId);

        // A session that was already completed answers with the account saved the first time.
        string? previous = await _markers.GetAsync(memoryKey, ct);
        // An empty remembered value counts as nothing remembered, so the session is completed
        // again from its setup token.
        if (previous is { Length: > 0 })
        {
            PayPalPaymentToken? token = await client.GetPaymentTokenAsync(previous, ct);
            // If the remembered account has been removed since, a repeated completion reports not
            // saved rather than an id that no longer resolves.
            return token?.Id is null ? NotSaved() : Saved(token.Id);
        }

        PayPalSetupToken? setup = await client.GetSetupTokenAsync(sessionId, ct);
        // Only an approved setup token becomes a saved account. A missing token, an unparsable
        // status and any other status all give not saved.
        if (setup == null || PayPalWire.Parse(setup.Status, PayPalSetupTokenStatus.Unknown) != PayPalSetupTokenStatus.Approved) { return NotSaved(); }

        PayPalPaymentToken paymentToken = await client.CreatePaymentTokenAsync(sessionId, PayPalRequestIds.ForPaymentToken(sessionId), ct);
        if (string.IsNullOrEmpty(paymentToken.Id)) { throw new InvalidOperationException("PayPal: the saved account has no id."); }

        // The marker is written only once PayPal has returned an id, so a completion that fails
        // earlier starts over from the setup token next time.
        await _markers.RememberAsync(memoryKey, paymentToken.Id, ct);
        return Saved(paymentToken.Id);
    }

    public async Task<StoredChargeResult> ChargeAsync(StoredChargeInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        // A zero or negative amount is a caller error and throws rather than being declined.
        if (instruction.AmountMinor <= 0) { throw new ArgumentOutOfRangeException(nameof(instruction), instruction.AmountMinor, "A charge amount must be positive."); }
        RequireCustomer(instruction.CustomerRef);

        PayPalCurrency currency = PayPalCurrencies.FromNumeric(instruction.Currency);
        // A numeric code with no known currency is declined the same way as a currency other than
        // the configured one. The comparison uses the ordinal alphabetic code.
        if (currency == null || !string.Equals(currency.Alpha, _currency().Alpha, StringComparison.Ordinal))
        {
            _logger.LogWarning("A stored charge was refused: its currency is not the one the plugin charges in");
            return Declined();
        }

        IPayPalApi client = _client();

        // A reference can name somebody else's account, so the cross-client case is refused before the saved account is charged.
        PayPalPaymentToken? token = await client.GetPaymentTokenAsync(instruction.MethodRef, ct);
        // An unknown account and another customer's account get the same decline, so the result
        // does not reveal which case it was.
        if (token == null || !string.Equals(token.CustomerId, instruction.CustomerRef, StringComparison.Ordinal))
        {
            _logger.LogWarning("A stored charge was refused: the saved account is unknown or belongs to another customer");
            return Declined();
        }

        // A missing or non-https return address is dropped rather than refused, so the charge goes
        // ahead without one.
        string? returnUrl = IsHttpsAddress(instruction.ReturnUrl) ? instruction.ReturnUrl : null;

        PayPalOrder? order = await client.ChargePaymentTokenAsync(
            instruction.MethodRef,
            currency,
            instruction.AmountMinor,
            instruction.InvoiceReference,
            returnUrl,
            PayPalRequestIds.ForVaultCharge(instruction.IdempotencyKey),
            ct);

        // No order means no marker is written, so FindChargeAsync later reports this key as not
        // found.
        if (order == null) { return Declined(); }
        if (string.IsNullOrEmpty(order.Id)) { throw new InvalidOperationException("PayPal: the charge has no order id."); }

        // Recorded before the status is reported back, so that a lost reply can be recovered by the idempotency key that is asked about again.
        await _markers.RememberAsync(ChargeKey(instruction.CustomerRef, instruction.IdempotencyKey), order.Id, ct);

        GatewayPaymentStatus status = PayPalOrderStatusMapper.Map(order, order.Id, _logger);

        // An action page is passed on only for an order waiting on the payer. Any other pending
        // order is reported as accepted.
        return ToResult(status, ActionUrlOf(order));
    }

    public async Task<StoredChargeLookup> FindChargeAsync(string customerRef, string idempotencyKey, CancellationToken ct)
    {
        RequireCustomer(customerRef);
        ArgumentException.ThrowIfNullOrWhiteSpace(idempotencyKey);

        // The marker is the only place the idempotency key is tied to the order PayPal created for it.
        string? gatewayOrderId = await _markers.GetAsync(ChargeKey(customerRef, idempotencyKey), ct);
        // Not found is reported with every detail null. This is kept apart from a charge that was
        // found and declined.
        if (gatewayOrderId is not { Length: > 0 }) { return new StoredChargeLookup(false, null, null, null, null, null); }

        // The order is read back from PayPal, so the outcome reflects its state now and not at the
        // time of the charge.
        PayPalSettlement settlement = await _settle(gatewayOrderId, ct);
        StoredChargeResult result = ToResult(settlement.Status, settlement.ActionUrl);
        return new StoredChargeLookup(true, result.Outcome, result.TransactionId, result.AmountMinor, result.Currency, result.ActionUrl);
    }

    public async Task<IReadOnlyList<SavedMethod>> ListMethodsAsync(string customerRef, CancellationToken ct)
    {
        RequireCustomer(customerRef);

        // A remembered default is honoured only while it is still there, because an account can vanish between two requests and an answer that names one that no longer exists is
        // worse than none at all.
        IReadOnlyList<PayPalPaymentToken> tokens = await _client().ListPaymentTokensAsync(customerRef, ct);
        string? chosen = await _markers.GetAsync(DefaultKeyPrefix + customerRef, ct);
        // If the remembered default is not among PayPal's current accounts, the first listed
        // account becomes the default instead. Example: accounts A and B with a remembered C gives
        // A. An empty list gives no default and an empty result.
        string? defaultId = tokens.Any(t => t.Id == chosen) ? chosen : tokens.FirstOrDefault()?.Id;

        return tokens.Select(t => Method(t.Id, t.Id == defaultId)).ToList();
    }

    public async Task SetDefaultMethodAsync(string customerRef, string methodRef, CancellationToken ct)
    {
        RequireCustomer(customerRef);
        ArgumentException.ThrowIfNullOrWhiteSpace(methodRef);
        // Membership is checked against PayPal's current list, so a default can only name an
        // account that exists now. A customer with no accounts always gets this exception.
        if ((await _client().ListPaymentTokensAsync(customerRef, ct)).All(t => t.Id != methodRef)) { throw new InvalidOperationException("PayPal: the saved account does not belong to the customer."); }

        await _markers.SetAsync(DefaultKeyPrefix + customerRef, methodRef, ct);
    }

    public async Task RemoveMethodAsync(string customerRef, string methodRef, CancellationToken ct)
    {
        RequireCustomer(customerRef);
        ArgumentException.ThrowIfNullOrWhiteSpace(methodRef);

        IPayPalApi client = _client();
        PayPalPaymentToken? token = await client.GetPaymentTokenAsync(methodRef, ct);
        // An account PayPal no longer knows is treated as already removed, so removing the same
        // account twice is not an error.
        if (token == null) { return; }

        // Only an account of this customer may be removed.
        if (!string.Equals(token.CustomerId, customerRef, StringComparison.Ordinal)) { throw new InvalidOperationException("PayPal: the saved account does not belong to the customer."); }

        // The default marker is cleared only after PayPal has deleted the account. If the delete
        // throws, the marker stays, and ListMethodsAsync passes over it once the account is gone.
        await client.DeletePaymentTokenAsync(methodRef, ct);

        // The marker is cleared only when it names this account, so removing any other account
        // keeps the customer's chosen default.
        if (await _markers.GetAsync(DefaultKeyPrefix + customerRef, ct) == methodRef) { await _markers.RemoveAsync(DefaultKeyPrefix + customerRef, ct); }
    }

    /// <summary>
    /// Maps one account from PayPal's list into the shape asked for.
    /// </summary>
    /// <param name="paymentTokenId">The id PayPal gave the account.</param>
    /// <param name="isDefault">Whether it is the account charged without being picked.</param>
    public static SavedMethod Method(string paymentTokenId, bool isDefault)
    {
        return new SavedMethod(paymentTokenId, MethodBrand, null, 0, 0, isDefault) { Kind = SavedMethodKind.PayPalAccount };
    }

    /// <summary>
    /// Maps the payment state PayPal gave back onto the outcome the host asked for.
    /// </summary>
    /// <param name="status">The payment state PayPal reported.</param>
    /// <param name="actionUrl">The PayPal page the payer has to acknowledge, or null.</param>
    private static StoredChargeResult ToResult(GatewayPaymentStatus status, string? actionUrl)
    {
        // A pending payment is still with PayPal, so it is accepted, or handed to the payer when there is a page to act on, rather than declined.
        return status.State switch
        {
            GatewayPaymentState.Completed => new StoredChargeResult(StoredChargeOutcome.Succeeded, status.TransactionId, status.AmountMinor, status.Currency, null),
            GatewayPaymentState.Failed or GatewayPaymentState.Refunded => Declined(),
            GatewayPaymentState.Pending => actionUrl is null
                ? new StoredChargeResult(StoredChargeOutcome.Accepted, null, null, null, null)
                : new StoredChargeResult(StoredChargeOutcome.RequiresAction, null, null, null, actionUrl),
            _ => throw new InvalidOperationException("PayPal: the charge is in a state this plugin does not know."),
        };
    }

    /// <summary>
    /// Asks the payer to act only when PayPal has handed over an https page to do it on.
    /// </summary>
    /// <param name="order">The order PayPal reported.</param>
    private static string? ActionUrlOf(PayPalOrder order)
    {
        // An unparsable status counts as Unknown and gives no page. So does an approval address
        // that is not an https PayPal address.
        if (PayPalWire.Parse(order.Status, PayPalOrderStatus.Unknown) != PayPalOrderStatus.PayerActionRequired || !PayPalHosts.IsPayPalHttpsUrl(order.ApprovalUrl)) { return null; }

        return order.ApprovalUrl;
    }

    /// <summary>
    /// Declined with nothing to recover and no wait to offer.
    /// </summary>
    private static StoredChargeResult Declined()
    {
        return new StoredChargeResult(StoredChargeOutcome.Declined, null, null, null, null);
    }

    /// <summary>
    /// Given back when the saved account was not saved, so that the host can tell the customer.
    /// </summary>
    private static SavedMethodResult NotSaved()
    {
        return new SavedMethodResult(false, null);
    }

    /// <summary>
    /// Given back with the account that was saved.
    /// </summary>
    /// <param name="paymentTokenId">The id PayPal gave the account.</param>
    private static SavedMethodResult Saved(string paymentTokenId)
    {
        // A newly saved account is never reported as default here; ListMethodsAsync decides the
        // default.
        return new SavedMethodResult(true, Method(paymentTokenId, false));
    }

    /// <summary>
    /// Derived marker key that ties an idempotency key to the charge it started.
    /// </summary>
    /// <param name="customerRef">The host's customer reference.</param>
    /// <param name="idempotencyKey">The idempotency key the host gave the charge.</param>
    private static string ChargeKey(string customerRef, string idempotencyKey)
    {
        // The customer reference is part of the digest, so two customers using the same
        // idempotency key get different markers. The newline separator keeps the parts apart:
        // customer "1" with key "2x" and customer "12" with key "x" hash different text.
        return ChargeKeyPrefix + Digest(customerRef + "\n" + idempotencyKey);
    }

    /// <summary>
    /// Rejects a customer reference that is not the host's client number, in agreement with EnsureCustomer.
    /// </summary>
    /// <param name="customerRef">The host's client number as text.</param>
    private static void RequireCustomer(string customerRef)
    {
        if (!PayPalVaultCustomerIds.IsValid(customerRef)) { throw new ArgumentException("The customer reference is not a PayPal vault customer id.", nameof(customerRef)); }
    }

    /// <summary>
    /// Tests only the scheme: whether PayPal may send the customer there is the host's decision.
    /// </summary>
    /// <param name="url">The address to test, or null.</param>
    private static bool IsHttpsAddress(string? url)
    {
        // A null, relative or http address gives false.
        return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttps;
    }

    /// <summary>
    /// Hashes a value so that the plaintext never ends up being a storage key.
    /// </summary>
    /// <param name="text">The text to digest.</param>
    private static string Digest(string text)
    {
        // A SHA-256 digest in lowercase hex is always 64 characters, and the same text always
        // gives the same key.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }
}
