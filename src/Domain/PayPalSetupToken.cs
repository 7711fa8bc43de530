namespace Renrelia.Hostpanel.Plugins.PayPal.Domain;

/// <summary>
/// A PayPal vault setup token — the buyer approves it to save a payment source.
/// </summary>
/// <param name="Id">The setup token id PayPal assigned.</param>
/// <param name="Status">
/// The setup token's lifecycle status in PayPal's value domain — only an approved token may be
/// vaulted into a payment token.
/// </param>
/// <param name="ApprovalUrl">
/// The buyer approval URL from the token's <c>payer-action</c> link, redirected to so the buyer
/// can approve saving the source.
/// </param>
internal sealed record PayPalSetupToken(string Id, string Status, string ApprovalUrl);
