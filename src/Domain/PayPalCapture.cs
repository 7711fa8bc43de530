namespace Renrelia.Hostpanel.Plugins.PayPal.Domain;

/// <summary>
/// One capture inside a captured purchase unit — PayPal's money-movement record.
/// </summary>
/// <param name="Id">The capture ID (the transaction the lifecycle correlates on).</param>
/// <param name="Status">
/// The capture status — <see cref="Enums.PayPalCaptureStatus.Completed"/>,
/// <see cref="Enums.PayPalCaptureStatus.Pending"/>, or
/// <see cref="Enums.PayPalCaptureStatus.Declined"/>.
/// </param>
/// <param name="CurrencyCode">The ISO-4217 alpha-3 code of the captured amount.</param>
/// <param name="Value">The authoritative amount, as wire text.</param>
/// <param name="PendingReason">
/// Why a <see cref="Enums.PayPalCaptureStatus.Pending"/> capture is pending, or <c>null</c>
/// when it has not reported one.
/// </param>
/// <param name="OrderId">The PayPal order the capture belongs to, or <c>null</c> when absent.</param>
internal sealed record PayPalCapture(
    string Id,
    string Status,
    string CurrencyCode,
    string Value,
    string? PendingReason = null,
    string? OrderId = null);
