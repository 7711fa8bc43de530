namespace Renrelia.Hostpanel.Plugins.PayPal.Infrastructure.Exceptions;

/// <summary>
/// A PayPal call that did not end in a definite answer. The HTTP status is zero when no answer
/// arrived, or when the answer could not be read.
///
/// Only the error name and the debug id are carried, never PayPal's message or details, so
/// logging the exception cannot leak what PayPal echoed back.
/// </summary>
internal sealed class PayPalApiException : Exception
{
    public PayPalApiException(string operation, int httpStatus, string? errorName, string? debugId, Exception? inner = null)
        : base($"PayPal {operation} failed with HTTP status {httpStatus} ({errorName ?? "no error name"}).", inner)
    {
        HttpStatus = httpStatus;
        ErrorName = errorName;
        DebugId = debugId;
    }

    public int HttpStatus { get; }

    /// <summary>PayPal's <c>name</c> for the failure, such as ORDER_ALREADY_CAPTURED, or null.</summary>
    public string? ErrorName { get; }

    /// <summary>The id PayPal's support looks the failed call up by, or null.</summary>
    public string? DebugId { get; }
}
