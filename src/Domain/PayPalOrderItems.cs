using Hostpanel.Sdk.Plugins.Payment;

namespace Renrelia.Hostpanel.Plugins.PayPal.Domain;

/// <summary>
/// Turns an invoice's lines into a PayPal itemisation, or refuses to: PayPal carries
/// whole, whole-unit quantities and per-unit prices, so anything its items must sum to
/// has to be representable exactly.
/// </summary>
internal static class PayPalOrderItems
{
    private const int MaxNameLength = 127;

    /// <summary>
    /// The itemisation for these lines, or <c>null</c> when they cannot be sent faithfully —
    /// the order then carries no items and buys the whole charge as one unnamed line rather
    /// than a mis-summed or invented breakdown.
    /// </summary>
    public static IReadOnlyList<PayPalOrderItem>? TryBuild(
        IReadOnlyList<PaymentInvoiceLine>? lines,
        long amountMinor,
        PayPalCurrency currency)
    {
        // A null or empty line list means no itemisation.
        if (lines is not { Count: > 0 })
        {
            return null;
        }

        var items = new List<PayPalOrderItem>(lines.Count);
        var total = 0m;

        foreach (var line in lines)
        {
            // One unsendable line voids the whole list, because the remaining items could not sum
            // to the charge. The int.MaxValue bound keeps the cast below exact.
            if (string.IsNullOrWhiteSpace(line.Description)
                || line.Quantity < 1m
                || line.Quantity != decimal.Truncate(line.Quantity)
                || line.Quantity > int.MaxValue
                || !PayPalCurrencies.CanWrite(line.UnitAmountMinor, currency))
            {
                return null;
            }

            var name = line.Description.Trim();
            // Descriptions over 127 characters are cut rather than refused.
            var trimmed = name.Length <= MaxNameLength ? name : name[..MaxNameLength];

            items.Add(new PayPalOrderItem(trimmed, (int)line.Quantity, line.UnitAmountMinor));
            // A single int-by-long product always fits in decimal.
            total += line.Quantity * line.UnitAmountMinor;
        }

        // The items must equal the charge exactly. For example, 3 × 500 matches an amountMinor of
        // 1500, and anything else returns null.
        return total == amountMinor ? items : null;
    }
}
