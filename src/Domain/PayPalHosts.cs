namespace Renrelia.Hostpanel.Plugins.PayPal.Domain;

/// <summary>
/// Where this plugin may point a redirect and send the buyer's browser. It talks to
/// exactly one vendor (PAY-API-CONTRACT-V1.md §4.11), so every navigation target must
/// be that vendor's.
/// </summary>
internal static class PayPalHosts
{
    private const string Domain = "paypal.com";

    /// <summary>
    /// True for an https URL on PayPal — the bare domain or a subdomain, case-insensitively.
    /// API §4.11's storefront rule, applied to whatever PayPal hands back, because that is
    /// where this plugin goes.
    /// </summary>
    public static bool IsPayPalHttpsUrl(string? url)
    {
        // Requiring "." before the domain stops a host such as notpaypal.com from matching by
        // suffix. The Equals check covers the bare domain.
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && (uri.Host.Equals(Domain, StringComparison.OrdinalIgnoreCase)
                || uri.Host.EndsWith("." + Domain, StringComparison.OrdinalIgnoreCase));
    }
}
