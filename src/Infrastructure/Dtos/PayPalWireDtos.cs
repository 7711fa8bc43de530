/*
 * Immutable records that mirror PayPal REST JSON payloads, each positional property bound to its
 * JSON member name through JsonPropertyName so System.Text.Json can read and write them. The
 * dispute records nest: a list wraps disputes, and each dispute may carry an outcome and a list of
 * transactions.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.PayPal.Infrastructure.Dtos;

/// <summary>
/// Method defaults to null, so a link object that omits it still constructs.
/// </summary>
internal sealed record PayPalLinkWire(
    [property: JsonPropertyName("href")] string Href,
    [property: JsonPropertyName("rel")] string Rel,
    [property: JsonPropertyName("method")] string? Method = null);

internal sealed record PayPalCustomerWire(
    [property: JsonPropertyName("id")] string Id);

internal sealed record PayPalErrorWire(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("debug_id")] string DebugId,
    [property: JsonPropertyName("error")] string Error);

internal sealed record PayPalDisputeListWire(
    [property: JsonPropertyName("items")] IReadOnlyList<PayPalDisputeWire> Items);

/// <summary>
/// DisputeOutcome and DisputedTransactions both default to null, so consumers must handle either
/// member being absent.
/// </summary>
internal sealed record PayPalDisputeWire(
    [property: JsonPropertyName("dispute_id")] string DisputeId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("dispute_outcome")] PayPalDisputeOutcomeWire? DisputeOutcome = null,
    [property: JsonPropertyName("disputed_transactions")] IReadOnlyList<PayPalDisputeTransactionWire>? DisputedTransactions = null);

internal sealed record PayPalDisputeOutcomeWire(
    [property: JsonPropertyName("outcome_code")] string OutcomeCode);

internal sealed record PayPalDisputeTransactionWire(
    [property: JsonPropertyName("seller_transaction_id")] string SellerTransactionId);

/// <summary>
/// Value stays a string, so an amount such as "10.50" keeps its exact decimal text instead of
/// becoming a floating-point number.
/// </summary>
internal sealed record PayPalMoneyWire(
    [property: JsonPropertyName("currency_code")] string CurrencyCode,
    [property: JsonPropertyName("value")] string Value);
