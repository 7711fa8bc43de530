// Stand-in for the hosting panel's SDK: bounded outbound HTTP for plug-ins.
namespace Hostpanel.Sdk.Plugins.Http;

public enum PluginHttpFault
{
    Timeout,
    Unreachable,
    TooLarge,
    WrongHost,
}

/// <summary>An answer that did not arrive, or arrived in a form a plug-in must not read.</summary>
public sealed class PluginHttpException(PluginHttpFault fault, Exception? inner = null)
    : Exception($"The outbound call failed: {fault}.", inner)
{
    public PluginHttpFault Fault { get; } = fault;
}

public sealed class PluginHttp
{
    private const int ChunkBytes = 16 * 1024;

    private readonly TimeProvider _time;

    public PluginHttp(TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(time);
        _time = time;
    }

    /// <summary>Sends within the timeout; the body is left to <see cref="ReadBoundedAsync"/>.</summary>
    public Task<HttpResponseMessage> SendAsync(HttpClient http, HttpRequestMessage request, TimeSpan timeout, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(request);
        return WithinAsync(timeout, ct, token => http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token));
    }

    /// <summary>The whole body, refused with <see cref="PluginHttpFault.TooLarge"/> past maxBytes.</summary>
    public Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, int maxBytes, TimeSpan timeout, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(response);
        return WithinAsync(timeout, ct, async token =>
        {
            await using var stream = await response.Content.ReadAsStreamAsync(token);
            using var body = new MemoryStream();
            var chunk = new byte[ChunkBytes];
            int read;
            while ((read = await stream.ReadAsync(chunk, token)) > 0)
            {
                if (body.Length + read > maxBytes)
                {
                    throw new PluginHttpException(PluginHttpFault.TooLarge);
                }

                body.Write(chunk, 0, read);
            }

            return body.ToArray();
        });
    }

    /// <summary>Refuses an answer that came from another scheme or host than the one asked.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri? requested)
    {
        ArgumentNullException.ThrowIfNull(response);
        var final = response.RequestMessage?.RequestUri;
        if (requested is null || final is null || final.Scheme != requested.Scheme
            || !string.Equals(final.Host, requested.Host, StringComparison.OrdinalIgnoreCase))
        {
            throw new PluginHttpException(PluginHttpFault.WrongHost);
        }
    }

    /// <summary>The caller's own cancellation propagates; the timeout and a failed transport become faults.</summary>
    private async Task<T> WithinAsync<T>(TimeSpan timeout, CancellationToken ct, Func<CancellationToken, Task<T>> work)
    {
        using var timer = new CancellationTokenSource(timeout, _time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
        try
        {
            return await work(linked.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.Timeout);
        }
        catch (Exception e) when (e is HttpRequestException or IOException)
        {
            throw new PluginHttpException(PluginHttpFault.Unreachable, e);
        }
    }
}
