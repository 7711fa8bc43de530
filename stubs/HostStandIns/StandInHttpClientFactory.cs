// Stand-in for the hosting panel's IHttpClientFactory: every client it makes goes to one handler,
// such as the PayPal stand-in, so no call leaves the machine.
namespace Hostpanel.HostStandIns;

public sealed class StandInHttpClientFactory(HttpMessageHandler handler) : IHttpClientFactory
{
    public HttpClient CreateClient(string name) => new(handler, disposeHandler: false);
}
