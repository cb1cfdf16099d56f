using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Mailing;

/// <summary>
/// Links that mails carry to the server's pages.
/// </summary>
public class MailUrlBuilder(GlobalAppSettings globalAppSettings)
{
    public string GetServerUrlAsync() => globalAppSettings.GetSnapshot().GetActualServerUrl().TrimEnd('/');

    public string GetSetPasswordUrl(string secret) => $"{GetServerUrlAsync()}/public/setPassword?secret={Uri.EscapeDataString(secret)}";
}
