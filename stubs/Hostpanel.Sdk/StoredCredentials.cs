// Stand-in for the hosting panel's SDK: the saved-payment-method contract and its records.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.StoredCredentials;

public interface IStoredCredentialPlugin
{
    Task<CredentialCustomerResult> EnsureCustomerAsync(CredentialCustomerContext context, CancellationToken ct);

    Task<SaveMethodSession> BeginSaveMethodAsync(SaveMethodContext context, CancellationToken ct);

    Task<SavedMethodResult> CompleteSaveMethodAsync(string sessionId, CancellationToken ct);

    Task<StoredChargeResult> ChargeAsync(StoredChargeInstruction instruction, CancellationToken ct);

    /// <summary>Reads back a charge whose reply was lost, by the idempotency key it was made with.</summary>
    Task<StoredChargeLookup> FindChargeAsync(string customerRef, string idempotencyKey, CancellationToken ct);

    Task<IReadOnlyList<SavedMethod>> ListMethodsAsync(string customerRef, CancellationToken ct);

    Task SetDefaultMethodAsync(string customerRef, string methodRef, CancellationToken ct);

    Task RemoveMethodAsync(string customerRef, string methodRef, CancellationToken ct);
}

public sealed record CredentialCustomerContext(string ClientReference);

public sealed record CredentialCustomerResult(string CustomerRef);

public sealed record SaveMethodContext(string CustomerRef, string ReturnUrl);

public sealed record SaveMethodSession(string SessionId, SaveMethodMode Mode, string? ClientToken, string? RedirectUrl);

public sealed record SavedMethodResult(bool Saved, SavedMethod? Method);

public sealed record SavedMethod(string MethodRef, string Brand, string? Last4, int ExpiryMonth, int ExpiryYear, bool IsDefault)
{
    public SavedMethodKind Kind { get; init; }
}

/// <summary>An off-session charge; Currency is the ISO 4217 numeric code.</summary>
public sealed record StoredChargeInstruction(
    string CustomerRef,
    string MethodRef,
    long AmountMinor,
    string Currency,
    string InvoiceReference,
    string IdempotencyKey,
    string? ReturnUrl = null);

public sealed record StoredChargeResult(StoredChargeOutcome Outcome, string? TransactionId, long? AmountMinor, string? Currency, string? ActionUrl);

public sealed record StoredChargeLookup(bool Found, StoredChargeOutcome? Outcome, string? TransactionId, long? AmountMinor, string? Currency, string? ActionUrl);
