namespace Oblatix.CyveTor.Server.Web;

public interface IWebRequest
{
    /// <summary>
    /// The address the current request came from.
    /// </summary>
    string? ClientAddress { get; }
}

public class WebRequest(IHttpContextAccessor httpContextAccessor) : IWebRequest
{
    public string? ClientAddress => httpContextAccessor.HttpContext?.Connection.RemoteIpAddress?.ToString();
}
