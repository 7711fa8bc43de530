// Stand-in for the hosting panel's SDK: the routes a plug-in serves through the host.
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Host;
using Hostpanel.Sdk.Plugins.Store;

namespace Hostpanel.Sdk.Plugins.Endpoints;

public interface IPluginEndpoints
{
    Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct);
}

/// <summary>One request the host forwards to the plug-in, with the plug-in's store and the host's API.</summary>
public sealed record PluginCall(
    PluginArea Area,
    PluginRouteMethod Method,
    string Route,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Headers,
    ReadOnlyMemory<byte> Body,
    IPluginStore Store,
    IPluginHostApi Host);

public sealed record PluginReply(int Status, byte[] Body, string ContentType)
{
    public static PluginReply Raw(int status, byte[] body, string contentType) => new(status, body, contentType);

    public static PluginReply Problem(int status, string code) =>
        new(status, JsonSerializer.SerializeToUtf8Bytes(new { status, code }), "application/problem+json");
}
