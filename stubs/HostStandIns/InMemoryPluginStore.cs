// Stand-in for the hosting panel's per-plug-in store: in memory, with expiring keys and a quota.
using Hostpanel.Sdk.Plugins.Store;

namespace Hostpanel.HostStandIns;

public sealed class InMemoryPluginStore(TimeProvider time, int maxKeys = 1000) : IPluginStoreAdvanced
{
    private readonly Dictionary<string, (string Value, DateTimeOffset? ExpiresAt)> _entries = [];

    public Task<string?> GetAsync(string key, CancellationToken ct)
    {
        lock (_entries)
        {
            return Task.FromResult(Live(key, out var value) ? value : null);
        }
    }

    public Task SetAsync(string key, string value, CancellationToken ct) => Write(key, value, null, onlyIfAbsent: false);

    public Task SetAsync(string key, string value, TimeSpan timeToLive, CancellationToken ct) =>
        Write(key, value, timeToLive, onlyIfAbsent: false);

    public Task<bool> SetIfAbsentAsync(string key, string value, TimeSpan timeToLive, CancellationToken ct) =>
        Write(key, value, timeToLive, onlyIfAbsent: true);

    public Task RemoveAsync(string key, CancellationToken ct)
    {
        lock (_entries)
        {
            _entries.Remove(key);
        }

        return Task.CompletedTask;
    }

    private Task<bool> Write(string key, string value, TimeSpan? timeToLive, bool onlyIfAbsent)
    {
        if (!PluginStoreKeys.IsValidKey(key))
        {
            throw new ArgumentException("Not a valid plugin store key.", nameof(key));
        }

        if (timeToLive is { } ttl && (ttl <= TimeSpan.Zero || ttl > PluginStoreLimits.MaxTimeToLive))
        {
            throw new ArgumentOutOfRangeException(nameof(timeToLive), ttl, "A key lives at most PluginStoreLimits.MaxTimeToLive.");
        }

        lock (_entries)
        {
            var present = Live(key, out _);
            if (present && onlyIfAbsent)
            {
                return Task.FromResult(false);
            }

            if (!present && _entries.Count >= maxKeys)
            {
                throw new PluginStoreQuotaException("The plugin store is full.");
            }

            _entries[key] = (value, time.GetUtcNow() + timeToLive);
            return Task.FromResult(true);
        }
    }

    /// <summary>Drops the key once it has expired, so it neither answers nor counts against the quota.</summary>
    private bool Live(string key, out string? value)
    {
        value = null;
        if (!_entries.TryGetValue(key, out var entry))
        {
            return false;
        }

        if (entry.ExpiresAt <= time.GetUtcNow())
        {
            _entries.Remove(key);
            return false;
        }

        value = entry.Value;
        return true;
    }
}
