namespace Renrelia.Hostpanel.Plugins.PayPal.Infrastructure.Configuration;

using Renrelia.Hostpanel.Plugins.PayPal.Domain.Enums;

/// <summary>
/// Provider configuration: the PayPal REST application credentials and
/// the target environment.
/// </summary>
internal sealed class PayPalClientOptions
{
    public PayPalClientOptions(PayPalMode mode, string clientId, string clientSecret)
    {
        // Blank or whitespace credentials throw here, so every built instance holds non-blank
        // values. The mode is not checked.
        ArgumentException.ThrowIfNullOrWhiteSpace(clientId);
        ArgumentException.ThrowIfNullOrWhiteSpace(clientSecret);

        Mode = mode;
        ClientId = clientId;
        ClientSecret = clientSecret;
    }

    public PayPalMode Mode { get; }

    public string ClientId { get; }

    public string ClientSecret { get; }

    /// <summary>
    /// Two options are the same when they share endpoint and credentials.
    /// </summary>
    public bool SameAs(PayPalClientOptions other) =>
        Mode == other.Mode
        && string.Equals(ClientId, other.ClientId, StringComparison.Ordinal)
        && string.Equals(ClientSecret, other.ClientSecret, StringComparison.Ordinal);

    /// <summary>
    /// The secret is masked so that formatting or logging the options never prints it. The client
    /// id is shown as is.
    /// </summary>
    public override string ToString() =>
        $"PayPalClientOptions {{ Mode = {Mode}, ClientId = {ClientId}, ClientSecret = *** }}";
}
