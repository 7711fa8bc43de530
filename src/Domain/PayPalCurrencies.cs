using Hostpanel.Sdk.Plugins.Payment;

namespace Renrelia.Hostpanel.Plugins.PayPal.Domain;

/// <summary>
/// PayPal's card-currency list and its one fixed quirk: a forint or a new Taiwan dollar
/// is a whole unit on this API, not a hundredth.
/// </summary>
internal static class PayPalCurrencies
{
    // The currencies PayPal accepts for international card processing.
    private static readonly PayPalCurrency[] Supported =
    [
        new("AUD", "036", 2), new("BRL", "986", 2), new("CAD", "124", 2), new("CNY", "156", 2),
        new("CZK", "203", 2), new("DKK", "208", 2), new("EUR", "978", 2), new("GBP", "826", 2),
        new("HKD", "344", 2), new("HUF", "348", 0), new("ILS", "376", 2), new("JPY", "392", 0),
        new("MXN", "484", 2), new("MYR", "458", 2), new("NOK", "578", 2), new("NZD", "554", 2),
        new("PHP", "608", 2), new("PLN", "985", 2), new("SEK", "752", 2), new("SGD", "702", 2),
        new("CHF", "756", 2), new("THB", "764", 2), new("TWD", "901", 0), new("USD", "840", 2)
    ];

    public static IReadOnlyList<PayPalCurrency> All => Supported;

    /// <summary>The registered currency with this alpha code (case-insensitive), or <c>null</c>.</summary>
    public static PayPalCurrency? FromAlpha(string alpha) =>
        Supported.FirstOrDefault(c => string.Equals(c.Alpha, alpha, StringComparison.OrdinalIgnoreCase));

    /// <summary>The registered currency with this ISO-4217 numeric code, or <c>null</c>.</summary>
    public static PayPalCurrency? FromNumeric(string numeric) =>
        Supported.FirstOrDefault(c => string.Equals(c.Numeric, numeric, StringComparison.Ordinal));

    /// <summary>
    /// The API's canonical <c>value</c> text for <paramref name="amountMinor"/> in
    /// <paramref name="currency"/> — written at the currency's wire decimal places.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// The amount is not a whole number in this currency's own unit — PayPal's wire
    /// has no subdivision below one, so <c>10050</c> HUF cannot be sent faithfully.
    /// </exception>
    public static string ToValueText(long amountMinor, PayPalCurrency currency)
    {
        ArgumentNullException.ThrowIfNull(currency);

        if (amountMinor <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(amountMinor), amountMinor, "An amount must be positive.");
        }

        // The step converts the platform's minor units to PayPal's wire unit. If the platform
        // keeps 2 digits for a currency and the wire takes 0, the step is 100: 10000 becomes 100,
        // and 10050 is refused.
        var step = WireStep(currency);

        // A nonzero remainder means dividing by the step would silently drop part of the amount.
        if (amountMinor % step != 0)
        {
            throw new ArgumentException(
                $"{currency.Alpha} amounts must be whole units for PayPal, but {amountMinor} minor units is not.",
                nameof(amountMinor));
        }

        return PluginMoney.ToDecimalText(amountMinor / step, currency.WireDecimals);
    }

    /// <summary>
    /// True when <paramref name="amountMinor"/> can be written faithfully —
    /// <see cref="ToValueText"/> would not throw for it.
    /// </summary>
    public static bool CanWrite(long amountMinor, PayPalCurrency currency)
    {
        ArgumentNullException.ThrowIfNull(currency);

        // This has to keep matching the two checks in ToValueText, because callers rely on it to
        // predict that method's throws.
        return amountMinor > 0 && amountMinor % WireStep(currency) == 0;
    }

    private static long WireStep(PayPalCurrency currency)
    {
        // When the wire decimals equal or exceed the platform's digits, this is zero or negative.
        // The loop then never runs and the step stays 1.
        var powerOfTen = PluginMoney.GetMinorUnitDigits(currency.Numeric) - currency.WireDecimals;
        var step = 1L;

        // Integer multiplication keeps the step an exact long.
        for (var i = 0; i < powerOfTen; i++)
        {
            step *= 10;
        }

        return step;
    }

    /// <summary>
    /// An API <c>value</c> back to minor units, or <c>null</c> when it is invalid —
    /// never an exception, because the inbound boundary refuses the one record instead
    /// of failing the batch. Range is finance's to validate.
    /// </summary>
    public static long? ToMinor(string? value, PayPalCurrency currency)
    {
        ArgumentNullException.ThrowIfNull(currency);

        if (value is null)
        {
            return null;
        }

        // Only FormatException and OverflowException become null. Any other exception from the
        // parser still propagates.
        try
        {
            // This parses at the platform's own digits, not WireDecimals, so the result is in the
            // same minor units that ToValueText accepts.
            return PluginMoney.ToMinorUnits(value, PluginMoney.GetMinorUnitDigits(currency.Numeric));
        }
        catch (FormatException)
        {
            return null;
        }
        catch (OverflowException)
        {
            return null;
        }
    }
}
