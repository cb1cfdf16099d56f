using System.Net.Mail;
using Oblatix.CyveTor.Server.Host;
using Oblatix.CyveTor.Server.Modules;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Settings;

/// <summary>
/// The SMTP account stored under "email"; the password is obfuscated.
/// </summary>
public record EmailAccount(
    string? FromDisplayName,
    string? FromAddress,
    int? SmtpProviderId,
    int? Port,
    string? HostName,
    bool AuthEnabled,
    bool SslEnabled,
    string? Username,
    string? Password);

/// <summary>
/// A scheduled report rule; a TeamId of 0 or null means everyone.
/// </summary>
public class EmailReport
{
    /// <summary>
    /// Links a rule to the EmailReportState with the same Id.
    /// </summary>
    public string Id { get; set; } = "";

    public string? Subject { get; set; }

    public string[] Recipients { get; set; } = [];

    public int? TeamId { get; set; }

    public bool IsWeeklySelected { get; set; }

    public bool IsMonthlySelected { get; set; }

    public bool IsYearlySelected { get; set; }

    /// <summary>
    /// The time of day at which the rule is due to be sent.
    /// </summary>
    public TimeSpan TimeOfDay { get; set; }
}

/// <summary>
/// When each type of the report with the same Id was last sent.
/// </summary>
public class EmailReportState
{
    /// <summary>
    /// Matches EmailReport.Id; a state without a matching rule is not joined to anything.
    /// </summary>
    public string Id { get; set; } = "";

    public DateTime? WeeklyLastSent { get; set; }

    public DateTime? MonthlyLastSent { get; set; }

    public DateTime? YearlyLastSent { get; set; }
}

public static class EmailSettingsExtensions
{
    public const string DefaultFromDisplayName = "CyveTor Report";
    /// <summary>
    /// Each account field is stored as its own sub-key through Set, for example "email.hostName".
    /// </summary>
    private const string EmailKey = "email";
    private const string ReportsKey = "emailReporting.reports";
    private const string StatesKey = "emailReporting.states";

    /// <summary>
    /// Null while no SMTP account is set.
    /// </summary>
    public static EmailAccount? GetEmail(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<EmailAccount>(EmailKey) is { HostName: not null } account ? account : null;

    /// <summary>
    /// The sender: the stored address (else the account's username) under the stored display name.
    /// </summary>
    public static MailAddress GetFromMailAddress(this IGlobalAppSettingsSnapshot snapshot)
    {
        var account = snapshot.Get<EmailAccount>(EmailKey);
        // When FromAddress is null, Username is used. If both are null, or no account is stored,
        // the MailAddress constructor throws. This method does not check HostName the way GetEmail
        // does.
        return new MailAddress(account?.FromAddress ?? account?.Username!, account?.FromDisplayName ?? DefaultFromDisplayName);
    }

    /// <summary>
    /// MailAddress.ToString gives the display name in quotes followed by the address in angle
    /// brackets.
    /// </summary>
    public static string GetFromMailAddressFromSettings(this IGlobalAppSettingsSnapshot snapshot) => snapshot.GetFromMailAddress().ToString();

    public static EmailReport[] GetEmailReportingReports(this IGlobalAppSettingsSnapshot snapshot) => snapshot.GetArray<EmailReport>(ReportsKey);

    public static EmailReportState[] GetEmailReportingStateReports(this IGlobalAppSettingsSnapshot snapshot) => snapshot.GetArray<EmailReportState>(StatesKey);

    /// <summary>
    /// The address the server's pages are reached at: the stored one, else the web host's.
    /// </summary>
    public static string GetActualServerUrl(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<string>("general.serverUrl")
        ?? new WebHostConfiguration(new SettingsFileUpdater(Path.Combine(Paths.DataFolder, HostBuilderFactory.SettingsFileName)).GetSnapshot()).Url;

    /// <summary>
    /// Replaces the whole list of rules, not single entries.
    /// </summary>
    public static void SetEmailReportingReports(this IGlobalAppSettingsUpdater updater, EmailReport[] reports) => updater.Update(ReportsKey, reports);

    /// <summary>
    /// Replaces all states; a state left out of the array loses its last-sent times.
    /// </summary>
    public static void SetEmailReportingStateReports(this IGlobalAppSettingsUpdater updater, EmailReportState[] states) => updater.Update(StatesKey, states);

    /// <summary>
    /// Removes the whole account, all sub-keys included, so GetEmail returns null afterwards.
    /// </summary>
    public static void DeleteEmailSettings(this IGlobalAppSettingsUpdater updater) => updater.Delete(EmailKey);

    public static void SetEmailFromDisplayName(this IGlobalAppSettingsUpdater updater, string? value) => Set(updater, "fromDisplayName", value);

    public static void SetEmailFromAddress(this IGlobalAppSettingsUpdater updater, string? value) => Set(updater, "fromAddress", value);

    public static void SetEmailSmtpProviderId(this IGlobalAppSettingsUpdater updater, int? value) => Set(updater, "smtpProviderId", value);

    public static void SetEmailPort(this IGlobalAppSettingsUpdater updater, int? value) => Set(updater, "port", value);

    public static void SetEmailHostName(this IGlobalAppSettingsUpdater updater, string? value) => Set(updater, "hostName", value);

    public static void SetEmailAuthEnabled(this IGlobalAppSettingsUpdater updater, bool value) => Set(updater, "authEnabled", value);

    public static void SetEmailSslEnabled(this IGlobalAppSettingsUpdater updater, bool value) => Set(updater, "sslEnabled", value);

    public static void SetEmailUsername(this IGlobalAppSettingsUpdater updater, string? value) => Set(updater, "username", value);

    public static void SetEmailPassword(this IGlobalAppSettingsUpdater updater, string? value) => Set(updater, "password", value);

    /// <summary>
    /// A null value removes the sub-key instead of storing null. For example,
    /// SetEmailHostName(null) removes "email.hostName", and GetEmail then returns null.
    /// </summary>
    private static void Set(IGlobalAppSettingsUpdater updater, string name, object? value) =>
        updater.Update(EmailKey + "." + name, value, UpdateOptions.RemoveIfNull);
}
