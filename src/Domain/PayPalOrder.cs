namespace Renrelia.Hostpanel.Plugins.PayPal.Domain;

/// <summary>
/// The handful of v2 order facts this plugin reads back — everything else in the
/// response (payment source, payer, links) is PayPal's business, not the lifecycle's.
/// </summary>
/// <param name="Id">The PayPal order ID the finalise path captures.</param>
/// <param name="Status">The order status — <c>APPROVED</c>, <c>COMPLETED</c>, etc.</param>
/// <param name="ApprovalUrl">The buyer-approval URL, or <c>null</c> after capture.</param>
/// <param name="Captures">The captured payments inside the order's purchase units.</param>
/// <param name="Vault">The vaulting outcome, or <c>null</c> when the order did not ask to vault.</param>
internal sealed record PayPalOrder(
    string Id,
    string Status,
    string? ApprovalUrl,
    IReadOnlyList<PayPalCapture> Captures,
    PayPalVault? Vault = null);
