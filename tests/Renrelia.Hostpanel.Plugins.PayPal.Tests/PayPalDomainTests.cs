/*
 * Checks the static domain helpers the requests are built from. PayPalRequestIds derives request
 * ids from an order or a reference, and PayPalCurrencies converts between the platform's minor
 * units and PayPal's decimal text. PayPalOrderItems turns invoice lines into order items,
 * PayPalWire parses status names, PayPalHosts checks redirect URLs, and PayPalVaultCustomerIds
 * derives vault customer ids. Each test calls the helpers directly, with no harness.
 */
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.PayPal.Domain;
using Renrelia.Hostpanel.Plugins.PayPal.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.PayPal.Tests;

/// <summary>Request ids, currencies and amounts, and the wire and host rules the flows rest on.</summary>
public sealed class PayPalDomainTests
{
    /// <summary>
    /// FromAlpha finds "eur" case-insensitively and returns null for unknown codes, hence the
    /// null-forgiving operator.
    /// </summary>
    private static readonly PayPalCurrency Eur = PayPalCurrencies.FromAlpha("eur")!;
    private static readonly PayPalCurrency Huf = PayPalCurrencies.FromAlpha("HUF")!;

    [Fact]
    public void ForOrder_IsStableForTheSameOrder_AndChangesWithEveryFieldTheBodyCarries()
    {
        // Id varies one optional field at a time over a fixed invoice, amount, currency and return
        // URL.
        string Id(string? email = null, string? name = null, string? country = null, PayPalOrderItem[]? items = null, string? vault = null) =>
            PayPalRequestIds.ForOrder("INV-1", 2500, "EUR", "https://panel.example/return", email, name, country, items, vault);

        var plain = Id();
        // A malformed email, a blank name and a three-letter country are dropped before the id is
        // derived, so they give the same id as no value at all.
        Assert.Equal(plain, Id(email: "not an email", name: " ", country: "PRT"));
        Assert.Equal(Id(email: "a@b.example"), Id(email: " a@b.example "));
        // The id always has length 80, whatever the input.
        Assert.Equal(80, plain.Length);

        // Every variant must differ: an empty vault id differs from none, and the same items in
        // another order or the same total split differently give new ids.
        string[] variants =
        [
            plain, Id(email: "a@b.example"), Id(name: "Ana Silva"), Id(country: "pt"), Id(vault: ""), Id(vault: "hp1"),
            Id(items: [new("Hosting", 1, 2500)]), Id(items: [new("Hosting", 2, 1250)]),
            Id(items: [new("A", 1, 1000), new("B", 1, 1500)]), Id(items: [new("B", 1, 1500), new("A", 1, 1000)]),
        ];
        Assert.Equal(variants.Length, variants.Distinct().Count());
    }

    [Fact]
    public void ReferenceIds_StayRawWhenShort_HashWhenLong_AndRefuseABlankReference()
    {
        // A short reference is used raw after the prefix.
        Assert.Equal("hostpanel-capture-ORDER-1", PayPalRequestIds.ForCapture("ORDER-1"));
        var hashed = PayPalRequestIds.ForRefund(new string('r', 200));
        // A 200-character reference is replaced by 64 characters after the prefix, and equal
        // references give equal ids.
        Assert.Equal("hostpanel-refund-".Length + 64, hashed.Length);
        Assert.Equal(hashed, PayPalRequestIds.ForRefund(new string('r', 200)));
        // With no reference, ForRefund returns a new id on each call.
        Assert.NotEqual(PayPalRequestIds.ForRefund(), PayPalRequestIds.ForRefund());
        // Blank references are refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => PayPalRequestIds.ForRefund(" "));
        Assert.Throws<ArgumentException>(() => PayPalRequestIds.ForVaultCharge(""));
    }

    [Theory]
    [InlineData("EUR", 2500, "25.00")]
    [InlineData("JPY", 1500, "1500")]
    [InlineData("HUF", 10000, "100")]
    [InlineData("TWD", 500, "5")]
    public void ToValueText_WritesTheAmountAtPayPalsDecimals(string alpha, long minor, string value)
    {
        var currency = PayPalCurrencies.FromAlpha(alpha)!;

        Assert.Equal(value, PayPalCurrencies.ToValueText(minor, currency));
        Assert.True(PayPalCurrencies.CanWrite(minor, currency));
        Assert.Equal(minor, PayPalCurrencies.ToMinor(value, currency));
    }

    [Fact]
    public void Amounts_ThatPayPalCannotCarryFaithfully_AreRefusedOrReadAsNull()
    {
        // HUF 10050 minor would be 100.50, a fraction PayPal cannot take for HUF, so the write
        // throws and CanWrite agrees.
        Assert.Throws<ArgumentException>(() => PayPalCurrencies.ToValueText(10050, Huf));
        Assert.False(PayPalCurrencies.CanWrite(10050, Huf));
        // A zero amount is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => PayPalCurrencies.ToValueText(0, Eur));
        // ToMinor returns null, rather than throwing, for missing, too-precise, exponent,
        // non-numeric or overflowing text.
        Assert.All(new[] { null, "", "12.345", "1e3", "ten", "99999999999999999999" }, v => Assert.Null(PayPalCurrencies.ToMinor(v, Eur)));
        Assert.Null(PayPalCurrencies.FromAlpha("ZAR"));
        Assert.Equal("EUR", PayPalCurrencies.FromNumeric("978")!.Alpha);
    }

    [Fact]
    public void OrderItems_AreBuiltOnlyWhenEveryLineIsSendableAndTheySumToTheCharge()
    {
        PaymentInvoiceLine line = new("Hosting", 2, 1000);

        // The description is trimmed, and 2 × 1000 sums to the 2000 charge.
        Assert.Equal([new PayPalOrderItem("Hosting", 2, 1000)], PayPalOrderItems.TryBuild([line with { Description = " Hosting " }], 2000, Eur)!);
        // Item names are cut to 127 characters.
        Assert.Equal(127, PayPalOrderItems.TryBuild([line with { Description = new string('x', 200) }], 2000, Eur)![0].Name.Length);
        // TryBuild returns null when the lines sum to 2000 but the charge is 2001, when quantities
        // are fractional even though 1.5 × 1000 + 0.5 × 1000 totals 2000, when a description is
        // blank, when a HUF unit price of 5050 cannot be written, or when there are no lines.
        Assert.Null(PayPalOrderItems.TryBuild([line], 2001, Eur));
        Assert.Null(PayPalOrderItems.TryBuild([line with { Quantity = 1.5m }, line with { Quantity = 0.5m }], 2000, Eur));
        Assert.Null(PayPalOrderItems.TryBuild([line with { Description = " " }], 2000, Eur));
        Assert.Null(PayPalOrderItems.TryBuild([line with { UnitAmountMinor = 5050 }], 10100, Huf));
        Assert.Null(PayPalOrderItems.TryBuild([], 2000, Eur));
    }

    [Theory]
    [InlineData("PAYER_ACTION_REQUIRED", "PayerActionRequired")]
    [InlineData("completed", "Completed")]
    [InlineData("6", "Unknown")]
    [InlineData("APPROVED,VOIDED", "Unknown")]
    [InlineData("REFUSED", "Unknown")]
    [InlineData(null, "Unknown")]
    public void WireParse_MapsPayPalsNamesOntoDeclaredMembersOnly(string? raw, string expected)
    {
        // Parse matches declared member names case-insensitively; a numeric string, a comma-joined
        // pair or an undeclared name gives the fallback.
        Assert.Equal(expected, PayPalWire.Parse(raw, PayPalOrderStatus.Unknown).ToString());
    }

    [Theory]
    [InlineData("https://www.paypal.com/checkoutnow?token=1", true)]
    [InlineData("https://PAYPAL.COM/x", true)]
    [InlineData("http://www.paypal.com/x", false)]
    [InlineData("https://notpaypal.com/x", false)]
    [InlineData("https://paypal.com.example.org/x", false)]
    [InlineData("/checkoutnow", false)]
    public void PayPalHosts_AcceptOnlyHttpsOnPayPal(string url, bool expected)
    {
        // Only https URLs on paypal.com or one of its subdomains pass, with the host matched
        // regardless of case; lookalike hosts and relative URLs fail.
        Assert.Equal(expected, PayPalHosts.IsPayPalHttpsUrl(url));
    }

    [Fact]
    public void VaultCustomerIds_AreStableValidAndDifferentPerClient()
    {
        var id = PayPalVaultCustomerIds.For("client-1");

        // Ids are 22 characters, valid, the same for the same client and different across clients;
        // one extra character or a space makes an id invalid, and a blank client is refused.
        Assert.Equal((22, true), (id.Length, PayPalVaultCustomerIds.IsValid(id)));
        Assert.Equal(id, PayPalVaultCustomerIds.For("client-1"));
        Assert.NotEqual(id, PayPalVaultCustomerIds.For("client-2"));
        Assert.False(PayPalVaultCustomerIds.IsValid(id + "x"));
        Assert.False(PayPalVaultCustomerIds.IsValid("hp 1"));
        Assert.Throws<ArgumentException>(() => PayPalVaultCustomerIds.For(" "));
    }
}
