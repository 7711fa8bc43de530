/*
 * Error name strings kept as constants, covering an already-captured order, a declined instrument,
 * and a missing or invalid resource id.
 */
namespace Renrelia.Hostpanel.Plugins.PayPal.Domain;

internal static class PayPalErrorNames
{
    public const string OrderAlreadyCaptured = "ORDER_ALREADY_CAPTURED";
    public const string InstrumentDeclined = "INSTRUMENT_DECLINED";
    public const string ResourceNotFound = "RESOURCE_NOT_FOUND";
    public const string InvalidResourceId = "INVALID_RESOURCE_ID";
}
