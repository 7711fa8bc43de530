// Stand-in for the hosting panel's SDK: the base class a payment gateway plug-in derives from.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

public abstract class PaymentGatewayBase
{
    private readonly IConfiguration _configuration;

    protected PaymentGatewayBase(string pluginId, IConfiguration configuration, ILogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(logger);
        _configuration = configuration;
    }

    /// <summary>
    /// The plug-in's setting by its key, read from the configuration the host handed in on every
    /// call, or null when it is not set.
    /// </summary>
    protected string? GetConfig(string key) => _configuration[key];
}
