namespace Renrelia.Hostpanel.Plugins.PayPal.Domain.Webhooks;

internal sealed record PayPalWebhookResult(
    bool Verified,
    PayPalWebhookEvent Event
)
{
    /// <summary>
    /// Redeclared properties take the constructor arguments through these initializers.
    /// </summary>
    public bool Verified { get; init; } = Verified;
    public PayPalWebhookEvent Event { get; init; } = Event;
}
