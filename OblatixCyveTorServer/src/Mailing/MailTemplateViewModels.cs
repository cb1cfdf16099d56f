using System.Globalization;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.TopGroups;
using Oblatix.CyveTor.Server.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing;

/// <summary>
/// A mail's model, rendered by the view named <see cref="TemplateName" />.
/// </summary>
public interface IMailTemplateViewModel
{
    /// <summary>
    /// The bare view name, with no folder or extension; the renderer adds both to find the view
    /// file.
    /// </summary>
    string TemplateName { get; }

    string Subject { get; }
}

public class MailTestTemplateViewModel : IMailTemplateViewModel
{
    public string TemplateName => "MailTestTemplate";

    public string ServerUrl { get; set; } = "";

    public string Subject { get; set; } = "";

    public Translation Translation { get; set; } = null!;
}

public enum SetPasswordType
{
    CreatePassword,
    ResetPassword,
}

public class MailSetPasswordTemplateViewModel : IMailTemplateViewModel
{
    public string TemplateName => "MailSetPasswordTemplate";

    public string SetPasswordUrl { get; set; } = "";

    public string Subject { get; set; } = "";

    public SetPasswordType SetPasswordType { get; set; }
}

/// <summary>
/// The summary report mail: its tables in Order, then the top groups.
/// </summary>
public class MailTemplateViewModel : IMailTemplateViewModel
{
    public string TemplateName => "MailTemplate";

    public string ServerUrl { get; set; } = "";

    public string DashboardUrl { get; set; } = "";

    public string Title { get; set; } = "";

    public string Subject { get; set; } = "";

    public string? Subtitle { get; set; }

    public int WeekendDays { get; set; }

    public int WorkFreeDays { get; set; }

    public int WorkTotalDays { get; set; }

    public MailTemplatePeriodText Period { get; set; } = null!;

    public Translation Translation { get; set; } = null!;

    /// <summary>
    /// The tables are rendered by their Order value, not by their position in this array.
    /// </summary>
    public MailTemplateTableViewModel[] Tables { get; set; } = [];

    public MailTemplateGroupViewModel[] Groups { get; set; } = [];
}

public class MailTemplatePeriodText
{
    public string InThisPeriod { get; set; } = "";

    public string ThisPeriod { get; set; } = "";

    public string PreviousPeriod { get; set; } = "";
}

public class MailTemplateTableViewModel
{
    public string Title { get; set; } = "";

    public string? TitleUrl { get; set; }

    public MailTemplatePeriodText? Period { get; set; }

    public int Order { get; set; }

    public MailTemplateTableRowViewModel[] Rows { get; set; } = [];

    /// <summary>
    /// Trends are shown unless a table turns them off.
    /// </summary>
    public bool TrendEnabled { get; set; } = true;
}

public class MailTemplateTableRowViewModel
{
    public string Title { get; set; } = "";

    public string? Subtitle { get; set; }

    public string? Current { get; set; }

    public string? CurrentUrl { get; set; }

    public string[]? CurrentSubInfo { get; set; }

    public string? Previous { get; set; }

    public string? PreviousUrl { get; set; }

    public string[]? PreviousSubInfo { get; set; }

    public string? Trend { get; set; }

    public bool TrendOk { get; set; }

    public int Order { get; set; }

    public bool AlignVertical { get; set; }
}

public class MailTemplateGroupViewModel
{
    public string? Url { get; set; }

    public string Name { get; set; } = "";

    public MailTemplateGroupItemViewModel[]? Items { get; set; }
}

public class MailTemplateGroupItemViewModel
{
    /// <summary>
    /// Used by object initialisers, which fill the properties themselves.
    /// </summary>
    public MailTemplateGroupItemViewModel()
    {
    }

    /// <summary>
    /// A fractional Percentage is rounded to even by Convert.ToInt32, so 12.5 gives 12 and 13.5
    /// gives 14. The hours always get one decimal with the given separator: 7.84 with a comma as
    /// separator gives "7,8 h".
    /// </summary>
    public MailTemplateGroupItemViewModel(TopGroupsReportItem item, string decimalSeparator)
    {
        DisplayName = item.Name;
        Percentage = Convert.ToInt32(item.Percentage);
        DisplayValue = item.TotalHours.ToString("0.0", new NumberFormatInfo { NumberDecimalSeparator = decimalSeparator }) + " h";
    }

    public string DisplayName { get; set; } = "";

    public int Percentage { get; set; }

    public string DisplayValue { get; set; } = "";
}
