namespace Oblatix.CyveTor.Server.Settings;

public record PredefinedSmtpProvider(int Id, string Name, int? Port, string? HostName, bool SslEnabled, bool AuthEnabled);

/// <summary>
/// The SMTP services offered by name; Custom takes the host and port the user gives.
/// </summary>
public class PredefinedSmtpProviderDic
{
    public const int Custom = 1;

    private static readonly List<PredefinedSmtpProvider> Providers =
    [
        new(Custom, "Custom", null, null, false, false),
        new(2, "Gmail", 587, "smtp.gmail.com", true, true),
        new(3, "Office 365", 587, "smtp.office365.com", true, true),
        new(4, "Outlook.com", 587, "smtp-mail.outlook.com", true, true),
        new(5, "Yahoo", 587, "smtp.mail.yahoo.com", true, true),
    ];

    public List<PredefinedSmtpProvider> GetAll() => Providers.ToList();

    public PredefinedSmtpProvider Get(int id) => Providers.Single(p => p.Id == id);
}
