// Stand-in for the hosting panel's SDK: the per-plug-in key-value store.
namespace Hostpanel.Sdk.Plugins.Store;

public interface IPluginStore
{
    Task<string?> GetAsync(string key, CancellationToken ct);

    /// <summary>Throws <see cref="PluginStoreQuotaException"/> when the plug-in's store is full.</summary>
    Task SetAsync(string key, string value, CancellationToken ct);

    Task RemoveAsync(string key, CancellationToken ct);
}

/// <summary>A store whose keys can expire.</summary>
public interface IPluginStoreAdvanced : IPluginStore
{
    Task SetAsync(string key, string value, TimeSpan timeToLive, CancellationToken ct);

    /// <summary>Sets the key only when it holds nothing; false when it already did.</summary>
    Task<bool> SetIfAbsentAsync(string key, string value, TimeSpan timeToLive, CancellationToken ct);
}

public static class PluginStoreKeys
{
    private const int MaxLength = 200;

    /// <summary>1 to 200 ASCII letters, digits and the characters ':', '.', '_' and '-'.</summary>
    public static bool IsValidKey(string? key) =>
        key is { Length: > 0 and <= MaxLength } && key.All(c => char.IsAsciiLetterOrDigit(c) || c is ':' or '.' or '_' or '-');
}

public static class PluginStoreLimits
{
    public static readonly TimeSpan MaxTimeToLive = TimeSpan.FromDays(30);
}

public sealed class PluginStoreQuotaException(string message) : Exception(message);
