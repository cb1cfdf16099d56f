using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings;

/// <summary>
/// The report rules with their states, and whether an SMTP account is set to send them.
/// </summary>
public class EmailReportsSettings(IGlobalAppSettingsSnapshot snapshot)
{
    public bool EmailAccountSet { get; } = snapshot.GetEmail() != null;

    public ServerMailReportSettings[] Reports { get; } = snapshot.GetEmailReportingReports()
        .Select(r => r.ToServerMailReportSettings(snapshot.GetEmailReportingStateReports().FirstOrDefault(s => s.Id == r.Id))!)
        .ToArray();
}
