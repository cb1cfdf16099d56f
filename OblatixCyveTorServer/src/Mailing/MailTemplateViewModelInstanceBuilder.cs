using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.TopGroups;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;
using Oblatix.CyveTor.Server.Timelines.Filtering;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.Tags;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Mailing;

/// <summary>
/// Makes a <see cref="MailTemplateViewModelBuilderInstance" /> for one report type, team and subject
/// over the settings of the current scope, and builds its mail model.
/// </summary>
public class MailTemplateViewModelInstanceBuilder(
    TopGroupsReportService topGroupsReportService,
    AnalyticsService analyticsService,
    RangeServiceProvider rangeServiceProvider,
    TeamDatabase teamDatabase,
    TagReports tagReports,
    GlobalAppSettings globalAppSettings,
    DayWorkSummaryReader dayWorkSummaryReader,
    IUserDatabase userDatabase,
    IMultitenancySettings multitenancySettings,
    ITenantAccessor tenantAccessor,
    TimelineFilterFuncFactory timelineFilterFactory)
{
    /// <summary>
    /// A new settings snapshot and a new builder instance are made for every call, so each mail's
    /// model is built over one snapshot of the settings and no state is carried from one mail to
    /// the next. This is what lets this class be registered as a single instance.
    /// </summary>
    public Task<MailTemplateViewModel> BuildAsync(
        DateTime currentDate,
        MailReportType reportType,
        int? teamId,
        bool forceCurrentPeriod,
        string subjectTemplate,
        Translation translation,
        CancellationToken cancellationToken) =>
        new MailTemplateViewModelBuilderInstance(
                topGroupsReportService,
                analyticsService,
                rangeServiceProvider,
                teamDatabase,
                tagReports,
                globalAppSettings.GetSnapshot(),
                translation,
                reportType,
                teamId,
                subjectTemplate,
                dayWorkSummaryReader,
                userDatabase,
                multitenancySettings,
                tenantAccessor,
                timelineFilterFactory)
            .BuildAsync(currentDate, forceCurrentPeriod, cancellationToken);
}
