namespace Renrelia.Hostpanel.Plugins.PayPal.Domain;

/// <summary>
/// A PayPal refund — the capture's own sub-resource, keyed by the refund id and carrying the
/// status read back after the request.
/// </summary>
/// <param name="Id">The refund id from the capture's refund link.</param>
/// <param name="Status">The refund's lifecycle status — terminal only when completed, failed, or cancelled.</param>
internal sealed record PayPalRefund(string Id, string Status);
