using Hostpanel.Sdk.Plugins.Store;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.PayPal.Application;

/// <summary>
/// The plugin's small markers. A full store must not fail the request that is asking to
/// remember something.
///
/// All access goes through here so the quota rule and the key check live in one place rather than
/// being retyped by every flow that needs a marker.
/// </summary>
internal sealed class PayPalMarkerStore
{
    // Each marker asks for the host's maximum lifetime.
    private static readonly TimeSpan MarkerRetention = PluginStoreLimits.MaxTimeToLive;

    private readonly IPluginStore _store;
    private readonly ILogger _logger;

    public PayPalMarkerStore(IPluginStore store, ILogger logger)
    {
        _store = store;
        _logger = logger;
    }

    public async Task<string?> GetAsync(string key, CancellationToken ct)
    {
        EnsureValid(key);
        return await _store.GetAsync(key, ct);
    }

    /// <summary>
    /// Records a marker, degrading rather than failing. A full store means the marker is lost
    /// and false is returned.
    /// </summary>
    public async Task<bool> RememberAsync(string key, string value, CancellationToken ct)
    {
        EnsureValid(key);

        try
        {
            // Only the advanced store can take a lifetime; the plain store is written without one.
            if (_store is IPluginStoreAdvanced advanced)
            {
                await advanced.SetAsync(key, value, MarkerRetention, ct);
            }
            else
            {
                await _store.SetAsync(key, value, ct);
            }

            return true;
        }
        catch (PluginStoreQuotaException)
        {
            _logger.LogWarning("The plugin store is full, so a PayPal marker was not recorded");
            return false;
        }
    }

    /// <summary>For settings and cursors, where a failed write is the caller's problem.</summary>
    public async Task SetAsync(string key, string value, CancellationToken ct)
    {
        EnsureValid(key);
        await _store.SetAsync(key, value, ct);
    }

    public async Task RemoveAsync(string key, CancellationToken ct)
    {
        EnsureValid(key);
        await _store.RemoveAsync(key, ct);
    }

    /// <summary>
    /// Every public method calls this first, so a bad key throws before the store is touched.
    /// </summary>
    private static void EnsureValid(string key)
    {
        if (!PluginStoreKeys.IsValidKey(key))
        {
            throw new ArgumentException("The marker key is not a valid plugin store key.", nameof(key));
        }
    }
}
