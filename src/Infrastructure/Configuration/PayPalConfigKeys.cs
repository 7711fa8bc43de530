/*
 * Names of the configuration keys for client credentials, mode, currency, webhook id and brand
 * name, kept as constants.
 */
namespace Renrelia.Hostpanel.Plugins.PayPal.Infrastructure.Configuration;

internal static class PayPalConfigKeys
{
    public const string ClientId = "client_id";
    public const string ClientSecret = "client_secret";
    public const string Mode = "mode";
    public const string Currency = "currency";
    public const string WebhookId = "webhook_id";
    public const string BrandName = "brand_name";
}
