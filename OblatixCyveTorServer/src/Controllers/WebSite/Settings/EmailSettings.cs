using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Settings;

/// <summary>
/// The SMTP account as the settings page shows it; the password is never sent back.
/// </summary>
public class EmailSettings(IGlobalAppSettingsSnapshot snapshot)
{
    /// <summary>
    /// Read once when built; later changes to the settings are not seen.
    /// </summary>
    private readonly EmailAccount? _account = snapshot.GetEmail();

    public bool IsSet => _account != null;

    /// <summary>
    /// This is the display name, or the default one when no account is set.
    /// </summary>
    public string FromMail => _account?.FromDisplayName ?? EmailSettingsExtensions.DefaultFromDisplayName;

    public string? FromMailAddress => _account?.FromAddress;

    /// <summary>
    /// Custom when no account is set.
    /// </summary>
    public int PredefinedSmtpProviderId => _account?.SmtpProviderId ?? PredefinedSmtpProviderDic.Custom;

    public int? Port => _account?.Port;

    public string? HostName => _account?.HostName;

    public bool SslEnabled => _account?.SslEnabled ?? false;

    public bool AuthEnabled => _account?.AuthEnabled ?? false;

    public string? Username => _account?.Username;

    /// <summary>
    /// Only tells whether a password is stored, never the password itself.
    /// </summary>
    public bool PasswordSet => _account?.Password != null;
}
