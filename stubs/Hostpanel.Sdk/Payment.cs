// Stand-in for the hosting panel's SDK: the payment gateway contract and its records.
using System.Globalization;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.StoredCredentials;

namespace Hostpanel.Sdk.Plugins.Payment;

public interface IPaymentPlugin
{
    /// <summary>The ISO 4217 numeric code of the currency the gateway charges in.</summary>
    string CurrencyCode { get; }

    Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct);

    Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct);

    Task<string> RefundAsync(string gatewayOrderId, long amountMinor, CancellationToken ct);
}

public interface IPaymentReturnPlugin
{
    Task<GatewayPaymentStatus> CompleteAsync(string gatewayOrderId, IReadOnlyDictionary<string, string> returnParameters, CancellationToken ct);
}

public interface IPaymentRefundStatePlugin
{
    Task<string> RefundAsync(RefundInstruction instruction, CancellationToken ct);

    Task<PaymentRefundResult> StartRefundAsync(RefundInstruction instruction, CancellationToken ct);

    Task<PaymentRefundResult> GetRefundStateAsync(RefundInstruction instruction, string gatewayReference, CancellationToken ct);
}

/// <summary>What the host asks a gateway to charge, in the currency's minor units.</summary>
public sealed record PaymentInstruction(string OrderNumber, long AmountMinor, string ReturnUrl)
{
    public string? PayerEmail { get; init; }
    public string? PayerName { get; init; }
    public string? BillingCountry { get; init; }
    public string? Language { get; init; }
    public IReadOnlyList<PaymentInvoiceLine>? Lines { get; init; }
    public bool SavePaymentMethod { get; init; }
    public string? CustomerRef { get; init; }
}

public sealed record PaymentInvoiceLine(string Description, decimal Quantity, long UnitAmountMinor);

public sealed record PaymentSession(string GatewayOrderId, string RedirectUrl);

public sealed record GatewayPaymentStatus(
    GatewayPaymentState State,
    string? TransactionId,
    string? RawStatus,
    long? AmountMinor = null,
    string? Currency = null,
    SavedMethod? SavedMethod = null)
{
    public PaymentFailureReason? FailureReason { get; init; }
}

public sealed record RefundInstruction(string GatewayOrderId, long AmountMinor, string RefundId, string? TransactionId = null);

public sealed record PaymentRefundResult(PaymentRefundState State, string GatewayReference)
{
    public static PaymentRefundResult Completed(string reference) => new(PaymentRefundState.Completed, reference);

    public static PaymentRefundResult Pending(string reference) => new(PaymentRefundState.Pending, reference);

    public static PaymentRefundResult Failed(string reference) => new(PaymentRefundState.Failed, reference);
}

/// <summary>Amounts as whole minor units, with ISO 4217's exponent for each numeric code.</summary>
public static class PluginMoney
{
    private static readonly HashSet<string> NoMinorUnit =
        ["108", "152", "174", "262", "324", "352", "392", "410", "548", "600", "646", "704", "800", "950", "952", "953"];

    private static readonly HashSet<string> ThreeDigits = ["048", "368", "400", "414", "434", "512", "788"];

    public static int GetMinorUnitDigits(string numericCode)
    {
        if (numericCode is not { Length: 3 } || !numericCode.All(char.IsAsciiDigit))
        {
            throw new ArgumentException("An ISO 4217 numeric code has three digits.", nameof(numericCode));
        }

        return NoMinorUnit.Contains(numericCode) ? 0 : ThreeDigits.Contains(numericCode) ? 3 : 2;
    }

    /// <summary>2500 at two digits is "25.00"; at zero digits "2500".</summary>
    public static string ToDecimalText(long amountMinor, int digits) =>
        (amountMinor / Scale(digits)).ToString("F" + digits, CultureInfo.InvariantCulture);

    /// <summary>
    /// "25.5" at two digits is 2550. Text that is not a plain decimal, or that has more decimals
    /// than the currency, throws FormatException; one past a long throws OverflowException.
    /// </summary>
    public static long ToMinorUnits(string value, int digits)
    {
        var scaled = decimal.Parse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture) * Scale(digits);
        if (scaled != decimal.Truncate(scaled))
        {
            throw new FormatException($"'{value}' has more than {digits} decimals.");
        }

        return decimal.ToInt64(scaled);
    }

    private static decimal Scale(int digits)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(digits);
        return (decimal)Math.Pow(10, digits);
    }
}
