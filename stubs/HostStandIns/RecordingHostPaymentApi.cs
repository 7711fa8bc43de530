// Stand-in for the hosting panel's payment API: it records the order reads a plug-in asks for.
using Hostpanel.Sdk.Plugins.Host;

namespace Hostpanel.HostStandIns;

public sealed class RecordingHostPaymentApi : IPluginHostPaymentApi
{
    private readonly List<string> _orderReads = [];

    public IReadOnlyList<string> OrderReads
    {
        get
        {
            lock (_orderReads)
            {
                return [.. _orderReads];
            }
        }
    }

    public Task RequestOrderReadAsync(string gatewayOrderId, CancellationToken ct)
    {
        lock (_orderReads)
        {
            _orderReads.Add(gatewayOrderId);
        }

        return Task.CompletedTask;
    }
}
