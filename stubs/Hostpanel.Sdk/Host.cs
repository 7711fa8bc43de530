// Stand-in for the hosting panel's SDK: what the host offers a plug-in during a call.
namespace Hostpanel.Sdk.Plugins.Host;

public interface IPluginHostApi
{
}

/// <summary>Offered by a host that keeps payments.</summary>
public interface IPluginHostPaymentApi : IPluginHostApi
{
    /// <summary>Asks the host to read the payment's state back from the gateway.</summary>
    Task RequestOrderReadAsync(string gatewayOrderId, CancellationToken ct);
}
