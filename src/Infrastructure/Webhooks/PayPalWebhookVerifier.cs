using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.PayPal.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.PayPal.Domain.Enums;
using Renrelia.Hostpanel.Plugins.PayPal.Domain.Webhooks;
using Renrelia.Hostpanel.Plugins.PayPal.Infrastructure.Exceptions;

namespace Renrelia.Hostpanel.Plugins.PayPal.Infrastructure.Webhooks;

/// <summary>
/// Has PayPal itself check a delivery's signature against the webhook id saved in the settings.
/// </summary>
internal sealed class PayPalWebhookVerifier : IPayPalWebhookVerifier
{
    private readonly string _webhookId;
    private readonly Func<IPayPalApi> _client;
    private readonly ILogger _logger;

    public PayPalWebhookVerifier(string webhookId, Func<IPayPalApi> client, ILogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(webhookId);
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(logger);

        _webhookId = webhookId;
        _client = client;
        _logger = logger;
    }

    public async Task<PayPalWebhookVerdict> VerifyAsync(PayPalWebhookDelivery delivery, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(delivery);

        try
        {
            return await _client().VerifyWebhookSignatureAsync(_webhookId, delivery, ct)
                ? PayPalWebhookVerdict.Verified
                : PayPalWebhookVerdict.Rejected;
        }
        catch (Exception ex) when (ex is PayPalApiException or InvalidOperationException)
        {
            // PayPal gave no verdict, or the settings do not make a client: neither one says the
            // delivery is forged, so it is kept apart from a rejection.
            _logger.LogWarning("A PayPal webhook delivery could not be verified: {ExceptionType}", ex.GetType().Name);
            return PayPalWebhookVerdict.Unavailable;
        }
    }
}
