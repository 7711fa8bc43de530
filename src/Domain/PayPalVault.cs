namespace Renrelia.Hostpanel.Plugins.PayPal.Domain;

/// <summary>
/// The vault part of a PayPal response — the saved payment source's id, its status, and the
/// vaulted customer it belongs to.
/// </summary>
/// <param name="Id">The vault id PayPal assigned.</param>
/// <param name="Status">The vault status in its raw wire form.</param>
/// <param name="CustomerId">The vaulted customer the source is saved under.</param>
internal sealed record PayPalVault(string Id, string Status, string CustomerId);
