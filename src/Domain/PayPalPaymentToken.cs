namespace Renrelia.Hostpanel.Plugins.PayPal.Domain;

/// <summary>
/// A reusable PayPal payment token extracted from a captured order's vault response — the token
/// the host stores and a later, off-session order charges. PayPal keys it to the vaulted customer
/// the flow was configured under.
/// </summary>
/// <param name="Id">The vault payment token PayPal assigned.</param>
/// <param name="CustomerId">The merchant-namespaced customer the order vaulted under.</param>
internal sealed record PayPalPaymentToken(string Id, string CustomerId);
