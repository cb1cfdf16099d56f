namespace Oblatix.CyveTor.Server.Plugins;

/// <summary>
/// Sends the calls to an outside host elsewhere when the configuration names a replacement:
/// <c>CyveTor:OutsideHosts:{host}</c> = a base address, e.g. a stand-in on this machine.
/// </summary>
public class OutsideHosts(IConfiguration configuration)
{
    public Uri Rewrite(Uri uri)
    {
        var replacement = configuration[$"CyveTor:OutsideHosts:{uri.Host}"];
        if (string.IsNullOrEmpty(replacement))
        {
            return uri;
        }

        var target = new Uri(replacement);
        return new UriBuilder(uri) { Scheme = target.Scheme, Host = target.Host, Port = target.Port }.Uri;
    }

    public string Rewrite(string url) => Rewrite(new Uri(url)).AbsoluteUri;

    public class Handler(OutsideHosts outsideHosts) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.RequestUri = outsideHosts.Rewrite(request.RequestUri!);
            return base.SendAsync(request, cancellationToken);
        }
    }
}
