namespace Oblatix.CyveTor.Server.Mailing;

public enum MailReportType
{
    Weekly,
    Monthly,
    Annual,
}

public enum MailingDateRangeType
{
    Week,
    Month,
    Year,
}

public static class MailReportTypeExtensions
{
    /// <summary>
    /// Annual, and any value not named here, maps to Year.
    /// </summary>
    public static MailingDateRangeType ToMailingDateRangeType(this MailReportType reportType) => reportType switch
    {
        MailReportType.Weekly => MailingDateRangeType.Week,
        MailReportType.Monthly => MailingDateRangeType.Month,
        _ => MailingDateRangeType.Year,
    };
}
