/*
 * Holds the dispute outcome text that marks a buyer-favour resolution.
 */
namespace Renrelia.Hostpanel.Plugins.PayPal.Domain;

internal static class PayPalDisputeOutcomes
{
    public const string ResolvedBuyerFavour = "RESOLVED_BUYER_FAVOUR";
}
