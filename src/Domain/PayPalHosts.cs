namespace Renrelia.Hostpanel.Plugins.PayPal.Domain;

/// <summary>
/// Where this plugin may point a redirect and send the buyer's browser. It talks to
/// exactly one vendor, so every navigation target must
/// be that vendor's.
/// </summary>
internal static class PayPalHosts
{
    private const string Domain = "paypal.com";

    /// <summary>
    /// True for an https URL on PayPal — the bare domain or a subdomain, case-insensitively.
    /// The rule is applied to whatever PayPal hands back, because that is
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
