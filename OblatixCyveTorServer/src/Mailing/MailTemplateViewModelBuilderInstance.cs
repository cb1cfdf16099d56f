/*
 * Builds the view model for a periodic work-report email that compares the current period with the
 * one before it. BuildAsync resolves both periods through MailPeriod and loads a
 * DashboardViewModel for each with GetDashboardViewModelAsync. It then hands the pair to table
 * builders, which turn matching metrics into current, previous and trend strings, each linked to a
 * web analytics page. Top application and document groups and top tags are loaded for the current
 * period only. Settings come from one app settings snapshot and text from one Translation, both
 * held for the life of the instance. Team scoping flows through _teamId into every query and URL.
 */
using System.Globalization;
using System.Security.Cryptography;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.TopGroups;
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Dashboard;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.Timelines.Filtering;
using Oblatix.CyveTor.Server.TimeZone;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.Tags;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Mailing;

/// <summary>
/// One instance serves one report type, team and subject template; the values fixed in the
/// constructor shape every email it builds, so a different team or report type needs a new
/// instance.
/// </summary>
public class MailTemplateViewModelBuilderInstance
{
    private readonly TopGroupsReportService _topGroupsReportService;
    private readonly AnalyticsService _analyticsService;
    /// <summary>
    /// Factory for RangeService; BuildAsync creates one per build and passes it to both dashboard
    /// loads.
    /// </summary>
    private readonly RangeServiceProvider _rangeServiceProvider;
    private readonly TeamDatabase _teamDatabase;
    private readonly TagReports _tagReports;
    /// <summary>
    /// Source of every display, work time and server URL setting used below; settings are read
    /// through it each time they are needed rather than stored in fields.
    /// </summary>
    private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
    /// <summary>
    /// Every label goes through Mapper.GetValueOrDefault; the same Translation is also placed on
    /// the model for the template.
    /// </summary>
    private readonly Translation _translation;
    /// <summary>
    /// Selects the period phrases, the title range kind and the tag total granularity.
    /// </summary>
    private readonly MailReportType _reportType;
    /// <summary>
    /// Null means no team scope; the constructor stores a team id of 0 as null.
    /// </summary>
    private readonly int? _teamId;
    /// <summary>
    /// May contain [team] and [range] placeholders, filled in GetSubjectAsync and GetTitle.
    /// </summary>
    private readonly string _subjectTemplate;
    private readonly DayWorkSummaryReader _dayWorkSummaryReader;
    private readonly IUserDatabase _userDatabase;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly ITenantAccessor _tenantAccessor;
    /// <summary>
    /// Builds the team or per-user summary filter when multitenancy is off.
    /// </summary>
    private readonly TimelineFilterFuncFactory _timelineFilterFactory;
    private readonly string _dateFormat;
    /// <summary>
    /// Date in the configured time zone at construction time, used only as dayDate in generated
    /// links, so a long-lived instance keeps the date it was created on.
    /// </summary>
    private readonly DateOnly _today;

    public MailTemplateViewModelBuilderInstance(
        TopGroupsReportService topGroupsReportService,
        AnalyticsService analyticsService,
        RangeServiceProvider rangeServiceProvider,
        TeamDatabase teamDatabase,
        TagReports tagReports,
        IGlobalAppSettingsSnapshot appSettingsSnapshot,
        Translation translation,
        MailReportType reportType,
        int? teamId,
        string subjectTemplate,       
        DayWorkSummaryReader dayWorkSummaryReader,
        IUserDatabase userDatabase,
        IMultitenancySettings multitenancySettings,
        ITenantAccessor tenantAccessor,
        TimelineFilterFuncFactory timelineFilterFactory)
    {
        _topGroupsReportService = topGroupsReportService;
        _analyticsService = analyticsService;
        _rangeServiceProvider = rangeServiceProvider;
        _teamDatabase = teamDatabase;
        _tagReports = tagReports;
        _appSettingsSnapshot = appSettingsSnapshot;
        _translation = translation;
        _reportType = reportType;
        // A team id of 0 is folded into null, so later checks, queries and links treat it as no
        // team.
        _teamId = teamId == 0 ? null : teamId;
        _subjectTemplate = subjectTemplate;
        _dayWorkSummaryReader = dayWorkSummaryReader;
        _userDatabase = userDatabase;
        _multitenancySettings = multitenancySettings;
        _tenantAccessor = tenantAccessor;
        _timelineFilterFactory = timelineFilterFactory;
        // Year, month and day order for the from, to and dayDate query values in every link.
        _dateFormat = "yyyy-MM-dd";
        _today = _appSettingsSnapshot.GetTimeZoneInfoOrLocal().Today();
    }

    /// <summary>
    /// Produces the full model for the periods MailPeriod derives from currentDate, the first day
    /// of week setting and forceCurrentPeriod. Each await completes before the next starts. The
    /// current dashboard is loaded before the previous one, and both reuse the RangeService created
    /// here.
    /// </summary>
    public async Task<MailTemplateViewModel> BuildAsync(DateTime currentDate, bool forceCurrentPeriod, CancellationToken cancellationToken)
    {
        var rangeService = _rangeServiceProvider.Create();
        var mailPeriod = new MailPeriod(_reportType, currentDate, _appSettingsSnapshot.GetGeneralFirstDayOfWeek(), forceCurrentPeriod);
        var currentDashboard = await GetDashboardViewModelAsync(mailPeriod.Current, _teamId, rangeService, cancellationToken).ConfigureAwait(false);
        var previousDashboard = await GetDashboardViewModelAsync(mailPeriod.Previous, _teamId, rangeService, cancellationToken).ConfigureAwait(false);
        // True when either period saw more than one user. This flag switches on the top achievers
        // table and the per-user breakdowns in the alerts table. Example: 1 user now and 3 users
        // before gives true.
        var multipleUsers = currentDashboard.NoOfAllUsers > 1 || previousDashboard.NoOfAllUsers > 1;
        // Read once here for the header and group links; the table builders read it again from the
        // snapshot.
        var serverUrl = _appSettingsSnapshot.GetActualServerUrl();

        // Weekend, work-free and total day counts come from the current period only.
        var model = new MailTemplateViewModel
        {
            ServerUrl = serverUrl,
            DashboardUrl = GetDashboardUrl(mailPeriod.Current, serverUrl),
            Title = await GetSubjectAsync(mailPeriod, cancellationToken).ConfigureAwait(false),
            Subject = await GetSubjectAsync(mailPeriod, cancellationToken).ConfigureAwait(false),
            WeekendDays = currentDashboard.WeekendDays.Length,
            WorkFreeDays = currentDashboard.WorkFreeDays.Length,
            WorkTotalDays = currentDashboard.WorkTotalDays.Length,
            Period = GetPeriodName(mailPeriod),
            Translation = _translation,
        };

        // A subtitle appears only for a team-scoped report, and building it costs one extra team
        // lookup.
        if (_teamId is not null and not 0) model.Subtitle = await GetSubtitleAsync(_teamId.Value, cancellationToken).ConfigureAwait(false);

        // Tables are added in list order, but their Order values (1 attendance, 2 worktime, 4
        // average workday) decide where they appear after sorting below.
        var items = new List<MailTemplateTableViewModel>
        {
            GetAttendanceDetailsTable(mailPeriod, currentDashboard, previousDashboard),
            GetWorktimeDetailsTable(mailPeriod, currentDashboard, previousDashboard),
            GetAverageWorkdayTable(mailPeriod, currentDashboard, previousDashboard),
        };

        // Top achievers carries Order 5, so it lands last once sorted.
        if (multipleUsers) items.Add(GetTopAchieversTable(mailPeriod, currentDashboard, previousDashboard));
        // The alerts table (Order 3) is added when either the presence rule or expected hours is
        // enabled; GetWorktimeAlertsTable then adds only the rows for whichever rules are on.
        if (_appSettingsSnapshot.GetWorkTimeRequiredPresence().Enabled || _appSettingsSnapshot.GetWorkTimeExpectedWorkHours().Enabled)
            items.Add(GetWorktimeAlertsTable(mailPeriod, currentDashboard, previousDashboard, multipleUsers));

        // OrderBy is stable, so with the shown values the result is attendance, worktime, alerts,
        // average workday, top achievers, with absent tables simply skipped.
        model.Tables = items.OrderBy(a => a.Order).ToArray();
        // Both groups cover the current period only; tracked groups are capped at 10 by the
        // request, and tags at 10 inside GetTopTagsAsync.
        model.Groups = new[]
        {
            new MailTemplateGroupViewModel
            {
                // Application and document usage are requested together, with no user, weekday or
                // hour filter and the team scope taken from _teamId.
                Url = GetApplicationsUrl(mailPeriod.Current, serverUrl),
                Name = _translation.Mapper.GetValueOrDefault("groups.tracked.title"),
                Items = await GetTopGroupsAsync([ReportGroupType.Application, ReportGroupType.Document], mailPeriod.Current.Item1.ToDateOnly(), mailPeriod.Current.Item2.ToDateOnly(), null, 10, null, null, cancellationToken).ConfigureAwait(false),
            },
            new MailTemplateGroupViewModel
            {
                Url = GetTagsUrl(mailPeriod.Current, serverUrl),
                Name = _translation.Mapper.GetValueOrDefault("CyveTor/Tags"),
                Items = await GetTopTagsAsync(mailPeriod.Current, cancellationToken).ConfigureAwait(false),
            },
        };
        return model;
    }

    /// <summary>
    /// Formats to one decimal place with the given separator, optionally prefixes + for positive
    /// values, then appends the suffix. Example: 12.34 with ",", plus and "%" gives "+12,3%". -2.5
    /// gives "-2,5%", because the minus sign comes from formatting, and 0 gets no plus. Null input
    /// yields null, so a missing metric renders empty.
    /// </summary>
    private string? FormatDouble(double? value, string decimalSeparator, bool addPlusSymbol = false, string? suffix = null)
    {
        if (!value.HasValue) return null;
        // Only the decimal separator is set; every other symbol keeps the culture-independent
        // defaults of a new NumberFormatInfo.
        var formatInfo = new NumberFormatInfo { NumberDecimalSeparator = decimalSeparator };
        // The "0.0" pattern always prints one decimal digit and at least one integer digit, e.g.
        // 0.04 becomes "0.0".
        var result = value.Value.ToString("0.0", formatInfo);

        // The plus test uses the unrounded value, so a small positive value such as 0.04 prints as
        // "+0.0".
        if (addPlusSymbol && value > 0) result = "+" + result;
        if (!string.IsNullOrEmpty(suffix)) result += suffix;

        return result;
    }

    /// <summary>
    /// Delegates to TimeSpanSeconds with the display separator, the statistics format and an "h"
    /// unit. addPlusSymbol and asAbsoluteValue pass straight through, so trend sign handling lives
    /// in that formatter. Null stays null.
    /// </summary>
    private string? FormatDuration(long? value, string decimalSeparator, TimeSpanFormat timeSpanFormat, bool addPlusSymbol = false, bool asAbsoluteValue = false)
    {
        if (!value.HasValue) return null;
        return new TimeSpanSeconds(value.Value).ToTimeSpanString(new FormatTimeSpanOptions(decimalSeparator, timeSpanFormat, "h", addPlusSymbol, asAbsoluteValue, false, true));
    }

    /// <summary>
    /// Turns seconds since midnight into a clock string. Example: 30600 s is 8:30, printed as
    /// "08:30" in 24-hour mode and "8:30 AM" otherwise, and 46800 s gives "1:00 PM". The 12-hour
    /// path formats a DateTime on the calendar's first day built from the span's ticks, with
    /// invariant AM/PM markers.
    /// </summary>
    private string? FormatTime(long? value, bool is24HourFormat)
    {
        if (!value.HasValue) return null;

        var timeSpan = TimeSpan.FromSeconds(value.Value);

        if (is24HourFormat)
            return timeSpan.ToString(@"hh\:mm");
        return new DateTime(timeSpan.Ticks).ToString("h:mm tt", DateTimeFormatInfo.InvariantInfo);
    }

    /// <summary>
    /// Builds tooltip lines for a per-user day count list, busiest users first. Example: seven
    /// users give five lines such as "Name (3d)", plus a sixth line with the count 2, the
    /// translated other-users label and the two remaining users' days added together. Five or fewer
    /// users yield one line each and no summary line; an empty array yields an empty array.
    /// </summary>
    private string[] FormatUserNoOfDays(UserNoOfDays[] items)
    {
        const int limit = 5;

        // OrderByDescending is stable, so users with equal day counts keep their input order.
        var ordered = items.OrderByDescending(g => g.NoOfDays).ToArray();

        // First 'limit' items format individually
        var tooltips = ordered.Take(limit).Select(i => $"{i.Name} ({FormatDays(i.NoOfDays, shortLabels: true)})").ToList();

        // Remaining items are aggregated into a single line
        if (items.Length > limit)
        {
            tooltips.Add($"{ordered.Skip(limit).Count()} {_translation.Mapper.GetValueOrDefault("emailMessage.otherUsers")} ({FormatDays(ordered.Skip(limit).Sum(r => r.NoOfDays), shortLabels: true)})");
        }

        return tooltips.ToArray();
    }

    /// <summary>
    /// Builds a link into the private area of the web app. Trailing slashes are stripped from
    /// serverUrl so the path joins with one slash; then groupBy=2, both range bounds, today's date
    /// and, only when set, the team id are appended. Only the date part of each range bound is
    /// printed, so the time of day is dropped.
    /// </summary>
    private string GetUrl(string path, Tuple<DateTime,DateTime> range, string serverUrl)
    {
        var normalizedServerUrl = serverUrl.TrimEnd('/');

        return normalizedServerUrl + "/private" +
           path +
           "?groupBy=2" +
           "&from=" + range.Item1.ToString(_dateFormat) +
           "&to=" + range.Item2.ToString(_dateFormat) +
           "&dayDate=" + _today.ToString(_dateFormat) +
           ((_teamId is null or 0) ? "" : $"&teamId={_teamId}");
    }

    /// <summary>
    /// Each Get...Url helper below only picks the analytics page path; the range, dayDate and team
    /// parts come from GetUrl.
    /// </summary>
    private string GetAttendanceUrl(Tuple<DateTime, DateTime> range, string serverUrl)
    {
        return GetUrl("/analytics/attendance", range, serverUrl);
    }

    private string GetOvertimeUrl(Tuple<DateTime, DateTime> range, string serverUrl)
    {
        return GetUrl("/analytics/overtime", range, serverUrl);
    }

    private string GetStartEndUrl(Tuple<DateTime, DateTime> range, string serverUrl)
    {
        return GetUrl("/analytics/startEnd", range, serverUrl);
    }

    private string GetDashboardUrl(Tuple<DateTime, DateTime> range, string serverUrl)
    {
        return GetUrl("/analytics/dashboard", range, serverUrl);
    }

    private string GetUsageUrl(Tuple<DateTime, DateTime> range, string serverUrl)
    {
        return GetUrl("/analytics/usage", range, serverUrl);
    }
    
    private string GetApplicationsUrl(Tuple<DateTime, DateTime> range, string serverUrl)
    {
        return GetUrl("/analytics/groups/applications", range, serverUrl);
    }
    
    private string GetTagsUrl(Tuple<DateTime, DateTime> range, string serverUrl)
    {
        return GetUrl("/analytics/drill-down-tags", range, serverUrl);
    }

    private string GetTotalHoursUrl(Tuple<DateTime, DateTime> range, string serverUrl)
    {
        return GetUrl("/analytics/totalHours", range, serverUrl);
    }

    /// <summary>
    /// Formats a day count with a singular or plural label, where shortLabels uses "d" for both.
    /// Example: 1 gives "1 day" (translated), 3 gives "3 days", and -1 stays singular because
    /// Math.Abs is checked. 2 with shortLabels and the plus flag gives "+2d". Zero takes the plural
    /// and never gets a plus.
    /// </summary>
    private string? FormatDays(int? value, bool addPlusSymbol = false, bool shortLabels = false)
    {
        // Long labels carry a leading space so the number and word stay apart; the labels are
        // looked up even when value is null.
        string[] words = shortLabels ? ["d", "d"] : [" " + _translation.Mapper.GetValueOrDefault("day"), " " + _translation.Mapper.GetValueOrDefault("days")];

        if (!value.HasValue) return null;

        var result = $"{(Math.Abs(value.Value) == 1 ? $"{value}{words[0]}" : $"{value}{words[1]}")}";

        if (addPlusSymbol && value > 0) result = "+" + result;

        return result;
    }

    /// <summary>
    /// The singular word is used only for exactly 1; 0 and every other count take the translated
    /// plural, preceded by the number and a space.
    /// </summary>
    private string? FormatUser(int? value)
    {
        if (!value.HasValue) return null;

        if (value == 1) return "1 " + _translation.Mapper.GetValueOrDefault("userLowercase");
        return $"{value} " + _translation.Mapper.GetValueOrDefault("usersLowercase");
    }


    /// <summary>
    /// Maps the report type to translated phrases used in table headers and text. Any report type
    /// not listed falls back to the fixed, untranslated word "Period" for all three phrases.
    /// </summary>
    private MailTemplatePeriodText GetPeriodName(MailPeriod period)
    {
        switch (period.ReportType)
        {
            case MailReportType.Annual:
                return new MailTemplatePeriodText
                {
                    InThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.inThisYear"),
                    ThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.thisYear"),
                    PreviousPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.previousYear"),
                };
            case MailReportType.Monthly:
                return new MailTemplatePeriodText
                {
                    InThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.inThisMonth"),
                    ThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.thisMonth"),
                    PreviousPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.previousMonth"),
                };
            case MailReportType.Weekly:
                return new MailTemplatePeriodText
                {
                    InThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.inThisWeek"),
                    ThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.thisWeek"),
                    PreviousPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.previousWeek"),
                };
        }

        return new MailTemplatePeriodText
        {
            InThisPeriod = "Period",
            ThisPeriod = "Period",
            PreviousPeriod = "Period",
        };
    }

    /// <summary>
    /// Joins the translated team label, a colon and a space, and the team name.
    /// </summary>
    private async Task<string> GetSubtitleAsync(int teamId, CancellationToken cancellationToken)
    {
        return _translation.Mapper.GetValueOrDefault("links.team") + ": " + await GetTeamNameAsync(teamId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Every call reads the team from the database; no name is cached in this class.
    /// </summary>
    private async Task<string> GetTeamNameAsync(int teamId, CancellationToken cancellationToken)
    {
        // Team is dereferenced without a check, so the lookup must return a team for any id passed
        // in.
        var team = await _teamDatabase.GetAsync(teamId, cancellationToken).ConfigureAwait(false);

        return team.Name;
    }

    /// <summary>
    /// Fills [team] first, only when a team is set, then [range] via GetTitle, and cuts the result
    /// to at most 512 characters. Without a team, any [team] text stays as written. Example: a
    /// 600-character result keeps its first 512 characters, while a 40-character one is returned
    /// whole.
    /// </summary>
    private async Task<string> GetSubjectAsync(MailPeriod period, CancellationToken cancellationToken)
    {
        string body;
        if (_teamId is null or 0) body = GetTitle(period, _subjectTemplate);
        else
        {
            body = GetTitle(period, _subjectTemplate.Replace("[team]", await GetTeamNameAsync(_teamId.Value, cancellationToken).ConfigureAwait(false)));
        }

        return body.Substring(0, Math.Min(body.Length, 512));
    }

    /// <summary>
    /// Replaces every [range] occurrence with the current period formatted by DateRangeHelper for
    /// the report type's range kind; the previous period never appears in the title.
    /// </summary>
    private string GetTitle(MailPeriod period, string titleTemplate)
    {
        var range = DateRangeHelper.Format(
            period.ReportType.ToMailingDateRangeType(),
            new Shared.Intervals.Interval<DateOnly>(period.Current.Item1.ToDateOnly(), period.Current.Item2.ToDateOnly()),
            _translation);

        return titleTemplate.Replace("[range]", range);
    }

    /// <summary>
    /// Requests groups of the given types for the team in _teamId, starting at offset 0 and capped
    /// at maxResultCount, then wraps each result with the display decimal separator. Null day and
    /// hour strings go through the AnalyticsService parsers, so their meaning as filters is decided
    /// there.
    /// </summary>
    private async Task<MailTemplateGroupItemViewModel[]> GetTopGroupsAsync(
        ReportGroupType[] types,
        DateOnly from,
        DateOnly to,
        string[]? userIds,
        int maxResultCount,
        string? daysOfWeek, 
        string? hoursOfDay,
        CancellationToken cancellationToken)
    {
        var items = await _topGroupsReportService.GetReportAsync(
            types, _teamId, userIds, from, to, 
            AnalyticsService.ParseDaysOfWeek(daysOfWeek), 
            AnalyticsService.ParseHoursOfDay(hoursOfDay), 
            0, maxResultCount, null, cancellationToken).ConfigureAwait(false);

        return items.Select(a => new MailTemplateGroupItemViewModel(a, _appSettingsSnapshot.GetDisplayDecimalSeparator())).ToArray();
    }

    /// <summary>
    /// Loads one period's per-user day summaries and folds them into a DashboardViewModel. Settings
    /// are read from the snapshot on each call, so both periods use the same rules. With
    /// multitenancy on, users and summaries are limited to the tenant's user id. Otherwise all
    /// users are loaded, and summaries are filtered by the team when one is given or by one filter
    /// per user when not.
    /// </summary>
    private async Task<DashboardViewModel> GetDashboardViewModelAsync(
        Tuple<DateTime, DateTime> range, 
        int? teamId, 
        RangeService rangeService,
        CancellationToken cancellationToken)
    {
        var requiredPresence = _appSettingsSnapshot.GetWorkTimeRequiredPresence();
        var expectedWorkHours = _appSettingsSnapshot.GetWorkTimeExpectedWorkHours();
        var dayStartShift = _appSettingsSnapshot.GetDayStartShift();
        var customTimes = _appSettingsSnapshot.GetExpectedPresenceByUser();        
        var timeZone = _appSettingsSnapshot.GetTimeZoneInfoOrLocal();

        // Groups summaries per user over the range's dates; the Filter is replaced below according
        // to the tenancy mode.
        var query = DayWorkSummaryQuery.GroupByUser(range.Item1.ToDateOnly(), range.Item2.ToDateOnly(), null, isTeamSummary: true);

        Dictionary<int, ServerUser> allUsers;

        if (_multitenancySettings.Enabled)
        {
            // A tenant without a user id throws InvalidOperationException instead of loading
            // unscoped data.
            var userId = _tenantAccessor.Tenant.UserId ?? throw new InvalidOperationException("Tenant not set");
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false);
            // ToDictionary throws on a repeated user id, so each id must appear once in the loaded
            // users.
            allUsers = users.ToDictionary(a => a.UserId);
            // Keeps only summaries whose OwnerId equals the tenant's user id.
            query = query with { Filter = a => userId == a.OwnerId };
        }
        else
        {
            var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
            allUsers = users.ToDictionary(a => a.UserId);
            // A set, so duplicate filters collapse to one.
            var timelineFilters = new HashSet<TimelineFilter>(); 

            // A team gives one team filter; without a team, every loaded user gets its own user
            // filter.
            if (teamId.HasValue) timelineFilters.Add(new TimelineFilter(teamId.Value, null, null));
            else timelineFilters.AddRange(allUsers.Keys.Select(a => new TimelineFilter(null, a, null))); // all users is the same as per user 

            var filter = await _timelineFilterFactory.CreateForTimelineFiltersAsync(timelineFilters, false, cancellationToken).ConfigureAwait(false);
            query = query with { Filter = filter };
        }

        
        var result = await _dayWorkSummaryReader.GetAsync(query, cancellationToken).ConfigureAwait(false);
        // Every key in the summary result must exist in allUsers; a key with no loaded user makes
        // the indexer throw KeyNotFoundException.
        var resultByUser = result.ToDictionary(a => allUsers[a.Key], a => a.Value);       

        var from = range.Item1.ToDateOnly();
        var to = range.Item2.ToDateOnly();
        // Today is read fresh from the configured time zone on each call, unlike the _today value
        // that is fixed at construction for links.
        var today = timeZone.Today();

        // Expected hours are passed only when enabled and null otherwise. Presence start and end
        // times are converted to seconds with the day start shift applied before the view model
        // compares arrivals and leaves against them.
        return DashboardViewModel.CreateFromResult(
            from,
            to,
            today,
            resultByUser,
            expectedWorkHours.Enabled ? expectedWorkHours.Hours : null,
            requiredPresence.StartTimeOfDay.StartTimeSpanToSecondsWithDayStartShift(dayStartShift),
            requiredPresence.EndTimeOfDay.EndTimeSpanToSecondsWithDayStartShift(dayStartShift),
            dayStartShift,
            rangeService,
            customTimes,
            false);
    }

    /// <summary>
    /// Builds the top tag list for one range. Each row's tag combination is reduced to its first
    /// single tag, and durations are summed per tag ignoring case. The ten largest become items
    /// with a percent of the grand total and a formatted duration. Example: tags of 3600 s and 1800
    /// s out of 7200 s give 50 and 25. An empty report yields an empty array.
    /// </summary>
    private async Task<MailTemplateGroupItemViewModel[]?> GetTopTagsAsync(Tuple<DateTime, DateTime> dateRange, CancellationToken cancellationToken)
    {
        // Weekly reports total by week and monthly reports by month; every other report type also
        // uses the weekly setting.
        var reportTotalBy = _reportType == MailReportType.Weekly
            ? TagReportTotalBy.ByWeekForWeekInterval
            : _reportType == MailReportType.Monthly
                ? TagReportTotalBy.ByMonthForMonthlyInterval
                : TagReportTotalBy.ByWeekForWeekInterval;

        // Builds a tag report query scoped to the team and passes it as the last argument of the
        // tag query.
        var query = await _analyticsService.CreateReportQueryAsync(ReportGroupType.Tag, _teamId, null, cancellationToken, false).ConfigureAwait(false);

        var reportResult = await _tagReports.GetAsync(
            new GetTagsQuery(
                Oblatix.CyveTor.Shared.Helpers.SharedDateTimeHelper.ToDate(dateRange.Item1),
                Oblatix.CyveTor.Shared.Helpers.SharedDateTimeHelper.ToDate(dateRange.Item2),
                null,
                null,
                null,
                reportTotalBy,
                null,
                query), cancellationToken).ConfigureAwait(false);

        // Without rows there is nothing to group, so the grand total is never computed.
        if (reportResult.Rows.Length == 0) return [];

        // The grand total covers every row's per-interval seconds; each tag's percentage divides
        // its sum by this value.
        var total = reportResult.TotalSeconds.Sum(a => a.Sum());
        // Rows and TotalSeconds are paired by index, so they must line up one to one. Each group
        // key keeps the casing of the first row seen for that tag.
        return reportResult.Rows
            .Select((a, i) => new { TopTag = a.Key.GetAllSingleTagsInSingleCasingFromTagCombination()[0], Duration = reportResult.TotalSeconds[i].Sum() }).GroupBy(a => a.TopTag, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(a => a.Sum(a => a.Duration))
            .Select(a =>
            {
                // Convert.ToInt32 rounds halves to the even neighbour, so 12.5 percent shows as 12
                // and 13.5 as 14.
                var sum = a.Sum(a => a.Duration);

                return new MailTemplateGroupItemViewModel
                {
                    DisplayName = a.Key,
                    Percentage = Convert.ToInt32(((double)sum / total) * 100),
                    DisplayValue = FormatDuration(sum, _appSettingsSnapshot.GetDisplayDecimalSeparator(), _appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat())
                };
            })
            .Take(10)
            .ToArray();
    }

    /// <summary>
    /// Three attendance rows compare the two periods: percent of workdays worked, days worked and
    /// days absent. Day counts are hidden for a period whose PercentWorkdaysWorked is null, and a
    /// trend needs both periods. TrendOk treats growth as good for the first two rows and a drop as
    /// good for absences.
    /// </summary>
    private MailTemplateTableViewModel GetAttendanceDetailsTable(MailPeriod period, DashboardViewModel current, DashboardViewModel previous)
    {
        var serverUrl = _appSettingsSnapshot.GetActualServerUrl();
        var decimalSeparator = _appSettingsSnapshot.GetDisplayDecimalSeparator();

        return new MailTemplateTableViewModel
        {
            Title = _translation.Mapper.GetValueOrDefault("attendance.title"),
            TitleUrl = GetAttendanceUrl(period.Current, serverUrl),
            Period = GetPeriodName(period),
            Order = 1,
            Rows = new[]
            {
                new MailTemplateTableRowViewModel
                {
                    // This row is shown even when one side is null: FormatDouble then yields null
                    // there, the null difference gives a null trend, and the lifted >= comparison
                    // makes TrendOk false.
                    Title = _translation.Mapper.GetValueOrDefault("attendance.userAttendance"),
                    Current = FormatDouble(current.PercentWorkdaysWorked, decimalSeparator,false,"%"),
                    CurrentUrl = GetAttendanceUrl(period.Current, serverUrl),
                    Previous = FormatDouble(previous.PercentWorkdaysWorked, decimalSeparator,false,"%"),
                    PreviousUrl = GetAttendanceUrl(period.Previous, serverUrl),
                    Trend = FormatDouble(current.PercentWorkdaysWorked - previous.PercentWorkdaysWorked, decimalSeparator, addPlusSymbol: true, suffix: "%"),
                    TrendOk = (current.PercentWorkdaysWorked - previous.PercentWorkdaysWorked) >= 0
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("attendance.totalWorkdays"),
                    Current = current.PercentWorkdaysWorked == null ? null : FormatDays(current.NoOfWorkDaysWorked, shortLabels: true),
                    CurrentUrl = GetAttendanceUrl(period.Current, serverUrl),
                    Previous = previous.PercentWorkdaysWorked == null ? null : FormatDays(previous.NoOfWorkDaysWorked, shortLabels: true),
                    PreviousUrl = GetAttendanceUrl(period.Previous, serverUrl),
                    Trend = current.PercentWorkdaysWorked == null || previous.PercentWorkdaysWorked == null ? null : FormatDays(current.NoOfWorkDaysWorked - previous.NoOfWorkDaysWorked, addPlusSymbol: true, shortLabels: true),
                    TrendOk = current.NoOfWorkDaysWorked - previous.NoOfWorkDaysWorked >= 0,
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("attendance.absentWorkdays"),
                    Current = current.PercentWorkdaysWorked == null ? null : FormatDays(current.NoOfWorkDaysNotWorked, shortLabels: true),
                    CurrentUrl = GetAttendanceUrl(period.Current, serverUrl),
                    Previous = previous.PercentWorkdaysWorked == null ? null : FormatDays(previous.NoOfWorkDaysNotWorked, shortLabels: true),
                    PreviousUrl = GetAttendanceUrl(period.Previous, serverUrl),
                    Trend = current.PercentWorkdaysWorked == null || previous.PercentWorkdaysWorked == null ? null : FormatDays(current.NoOfWorkDaysNotWorked - previous.NoOfWorkDaysNotWorked, addPlusSymbol: true, shortLabels: true),
                    TrendOk = current.NoOfWorkDaysNotWorked - previous.NoOfWorkDaysNotWorked <= 0
                }
            }
        };
    }

    /// <summary>
    /// Starts with total work time (Order 2). When expected hours are enabled it adds overtime
    /// percent (0), total overtime (1) and expected hours (3), and sorting then puts the total
    /// third. Overtime percent is PercentHoursWorked minus 100, so 110 shows "+10.0%" and 95 shows
    /// "-5.0%" with a dot separator.
    /// </summary>
    private MailTemplateTableViewModel GetWorktimeDetailsTable(MailPeriod period, DashboardViewModel current, DashboardViewModel previous)
    {
        var serverUrl = _appSettingsSnapshot.GetActualServerUrl();
        var decimalSeparator = _appSettingsSnapshot.GetDisplayDecimalSeparator();
        var timeSpanFormat = _appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat();

        var rows = new List<MailTemplateTableRowViewModel>();

        // Total work compares ActualWorkTime, and the trend carries a plus sign when time was
        // gained.
        var total = new MailTemplateTableRowViewModel
        {
            Title = _translation.Mapper.GetValueOrDefault("emailMessage.totalWorkHours"),
            Current = current.PercentWorkdaysWorked == null ? null : FormatDuration(current.ActualWorkTime, decimalSeparator, timeSpanFormat),
            CurrentUrl = GetTotalHoursUrl(period.Current, serverUrl),
            Previous = previous.PercentWorkdaysWorked == null ? null : FormatDuration(previous.ActualWorkTime, decimalSeparator, timeSpanFormat),
            PreviousUrl = GetTotalHoursUrl(period.Previous, serverUrl),
            Trend = current.PercentWorkdaysWorked == null || previous.PercentWorkdaysWorked == null ? null : FormatDuration(current.ActualWorkTime - previous.ActualWorkTime, decimalSeparator, timeSpanFormat, true),
            TrendOk = (current.ActualWorkTime - previous.ActualWorkTime) >= 0,
            Order = 2
        };
        rows.Add(total);

        // Overtime and expected-hours rows need a target; without one the table holds only the
        // total row.
        if (_appSettingsSnapshot.GetWorkTimeExpectedWorkHours().Enabled)
        {
            rows.AddRange(new[]
            {
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("overtime.title") + " %",
                    Current = current.PercentWorkdaysWorked == null ? null : FormatDouble(current.PercentHoursWorked - 100, decimalSeparator, true, "%"),
                    CurrentUrl = GetOvertimeUrl(period.Current, serverUrl),
                    Previous = previous.PercentWorkdaysWorked == null ? null : FormatDouble(previous.PercentHoursWorked - 100, decimalSeparator, true, "%"),
                    PreviousUrl = GetOvertimeUrl(period.Previous, serverUrl),
                    Trend = current.PercentWorkdaysWorked == null || previous.PercentWorkdaysWorked == null ? null : FormatDouble(current.PercentHoursWorked - previous.PercentHoursWorked, decimalSeparator, true, "%"),
                    TrendOk = (current.PercentHoursWorked - previous.PercentHoursWorked) >= 0,
                    Order = 0
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("overtime.totalOvertime"),
                    Current = current.PercentWorkdaysWorked == null ? null : FormatDuration(current.Overtime, decimalSeparator, timeSpanFormat, true),
                    CurrentUrl = GetOvertimeUrl(period.Current, serverUrl),
                    Previous = previous.PercentWorkdaysWorked == null ? null : FormatDuration(previous.Overtime, decimalSeparator, timeSpanFormat, true),
                    PreviousUrl = GetOvertimeUrl(period.Previous, serverUrl),
                    Trend = current.PercentWorkdaysWorked == null || previous.PercentWorkdaysWorked == null? null : FormatDuration(current.Overtime - previous.Overtime, decimalSeparator, timeSpanFormat, true),
                    TrendOk = (current.Overtime - previous.Overtime) >= 0,
                    Order = 1
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("emailMessage.expectedWorkHours"),
                    Current = current.PercentWorkdaysWorked == null ? null : FormatDuration(current.RequiredWorkTime, decimalSeparator, timeSpanFormat, false),
                    CurrentUrl = GetOvertimeUrl(period.Current, serverUrl),
                    Previous = previous.PercentWorkdaysWorked == null ? null : FormatDuration(previous.RequiredWorkTime, decimalSeparator, timeSpanFormat, false),
                    PreviousUrl = GetOvertimeUrl(period.Previous, serverUrl),
                    Trend = current.PercentWorkdaysWorked == null || previous.PercentWorkdaysWorked == null ? null : FormatDuration(current.RequiredWorkTime - previous.RequiredWorkTime, decimalSeparator, timeSpanFormat, true),
                    TrendOk = (current.RequiredWorkTime - previous.RequiredWorkTime) >= 0,
                    Order = 3
                }
            });
        }

        // The title link points at the overtime page even when only the total row is present.
        return new MailTemplateTableViewModel
        {
            Title = _translation.Mapper.GetValueOrDefault("dashboard.worktime"),
            TitleUrl = GetOvertimeUrl(period.Current, serverUrl),
            Period = GetPeriodName(period),
            Rows = rows.OrderBy(a => a.Order).ToArray(),
            Order = 2
        };
    }

    /// <summary>
    /// Rows exist only for enabled rules: one row for days under the expected hours, and two rows
    /// for late arrivals and early leaves when required presence is on. Each row shows days with
    /// long labels and, for several users, the affected user count and a per-user tooltip list.
    /// Fewer days than before counts as a good trend.
    /// </summary>
    private MailTemplateTableViewModel GetWorktimeAlertsTable(MailPeriod period, DashboardViewModel current, DashboardViewModel previous, bool multipleUsers)
    {
        var result = new List<MailTemplateTableRowViewModel>();
        var requiredPresence = _appSettingsSnapshot.GetWorkTimeRequiredPresence();
        var expected = _appSettingsSnapshot.GetWorkTimeExpectedWorkHours();
        var dayStartShift = _appSettingsSnapshot.GetDayStartShift();
        var serverUrl = _appSettingsSnapshot.GetActualServerUrl();
        var decimalSeparator = _appSettingsSnapshot.GetDisplayDecimalSeparator();
        var is24HourFormat = _appSettingsSnapshot.GetDisplayHourFormat() == DisplayHourFormat.Hour24;

        if (expected.Enabled)
        {
            // The expected value subtitle appears only when custom work time can be updated or
            // none is configured. It shows the configured hours converted by
            // ExpectedWorkHoursToSeconds in the statistics duration format.
            result.Add(new MailTemplateTableRowViewModel
            {
                Title = _translation.Mapper.GetValueOrDefault("overview.worktimeLessThanExpected"),
                Subtitle = _appSettingsSnapshot.CanUpdateWorkTimeCustomWorkTime() || _appSettingsSnapshot.GetWorkTimeCustomWorkTime().Count == 0 ? _translation.Mapper.GetValueOrDefault("dashboard.expected").ToUpper() + ": " + FormatDuration(expected.Hours.ExpectedWorkHoursToSeconds(), decimalSeparator, _appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat()) : null,
                Current = current.PercentWorkdaysWorked == null ? null : FormatDays(current.NoOfWorkedLessThanRequiredTimeDays) + (multipleUsers ? " (" + FormatUser(current.NoOfWorkedLessThanRequiredTimeUsers) + ")" : ""),
                CurrentSubInfo = multipleUsers ? FormatUserNoOfDays(current.WorkedLessThanRequiredTimeDaysByUsers) : null,
                CurrentUrl = GetOvertimeUrl(period.Current, serverUrl),
                Previous = previous.PercentWorkdaysWorked == null ? null : FormatDays(previous.NoOfWorkedLessThanRequiredTimeDays) + (multipleUsers ? " (" + FormatUser(previous.NoOfWorkedLessThanRequiredTimeUsers) + ")" : ""),
                PreviousSubInfo = multipleUsers ? FormatUserNoOfDays(previous.WorkedLessThanRequiredTimeDaysByUsers) : null,
                PreviousUrl = GetOvertimeUrl(period.Previous, serverUrl),
                Trend = current.PercentWorkdaysWorked == null || previous.PercentWorkdaysWorked == null ? null : FormatDays(current.NoOfWorkedLessThanRequiredTimeDays - previous.NoOfWorkedLessThanRequiredTimeDays, addPlusSymbol: true, shortLabels: true),
                TrendOk = (current.NoOfWorkedLessThanRequiredTimeDays - previous.NoOfWorkedLessThanRequiredTimeDays) <= 0,
                AlignVertical = true
            });
        }

        if (requiredPresence.Enabled)
        {
            result.AddRange(new[]
            {                
                new MailTemplateTableRowViewModel
                {
                    // The subtitle prints the configured start time as is, without the day start
                    // shift that GetDashboardViewModelAsync applies for its comparisons.
                    Title = _translation.Mapper.GetValueOrDefault("startEnd.lateArrival"),
                    Subtitle = _appSettingsSnapshot.CanUpdateWorkTimeCustomWorkTime() || _appSettingsSnapshot.GetWorkTimeCustomWorkTime().Count == 0 ? _translation.Mapper.GetValueOrDefault("dashboard.expected").ToUpper() + ": " + FormatTime(((long)requiredPresence.StartTimeOfDay.TotalSeconds), is24HourFormat) : null,
                    Current = current.PercentWorkdaysWorked == null ? null : FormatDays(current.NoOfLateArrivalDays) + (multipleUsers ? " (" + FormatUser(current.NoOfLateArrivalUsers) + ")" : ""),
                    CurrentSubInfo = multipleUsers ? FormatUserNoOfDays(current.LateArrivalDaysByUsers) : null,
                    CurrentUrl = GetOvertimeUrl(period.Current, serverUrl),
                    Previous = previous.PercentWorkdaysWorked == null ? null : FormatDays(previous.NoOfLateArrivalDays) + (multipleUsers ? " (" + FormatUser(previous.NoOfLateArrivalUsers) + ")" : ""),
                    PreviousSubInfo = multipleUsers ? FormatUserNoOfDays(previous.LateArrivalDaysByUsers) : null,
                    PreviousUrl = GetOvertimeUrl(period.Previous, serverUrl),
                    Trend = current.PercentWorkdaysWorked == null || previous.PercentWorkdaysWorked == null ? null : FormatDays(current.NoOfLateArrivalDays - previous.NoOfLateArrivalDays, addPlusSymbol: true, shortLabels: true),
                    TrendOk = (current.NoOfLateArrivalDays - previous.NoOfLateArrivalDays) <= 0,
                    AlignVertical = true
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("startEnd.earlyLeave"),
                    Subtitle = _appSettingsSnapshot.CanUpdateWorkTimeCustomWorkTime() || _appSettingsSnapshot.GetWorkTimeCustomWorkTime().Count == 0 ? _translation.Mapper.GetValueOrDefault("dashboard.expected").ToUpper() + ": " + FormatTime(((long) requiredPresence.EndTimeOfDay.TotalSeconds), is24HourFormat) : null,
                    Current = current.PercentWorkdaysWorked == null ? null : FormatDays(current.NoOfEarlyLeaveDays) + (multipleUsers ? " (" + FormatUser(current.NoOfEarlyLeaveUsers) + ")" : ""),
                    CurrentSubInfo = multipleUsers ? FormatUserNoOfDays(current.EarlyLeaveDaysByUsers) : null,
                    CurrentUrl = GetOvertimeUrl(period.Current, serverUrl),
                    Previous = previous.PercentWorkdaysWorked == null ? null : FormatDays(previous.NoOfEarlyLeaveDays) + (multipleUsers ? " (" + FormatUser(previous.NoOfEarlyLeaveUsers) + ")" : ""),
                    PreviousSubInfo = multipleUsers ? FormatUserNoOfDays(previous.EarlyLeaveDaysByUsers) : null,
                    PreviousUrl = GetOvertimeUrl(period.Previous, serverUrl),
                    Trend = current.PercentWorkdaysWorked == null || previous.PercentWorkdaysWorked == null ? null : FormatDays(current.NoOfEarlyLeaveDays - previous.NoOfEarlyLeaveDays, addPlusSymbol: true, shortLabels: true),
                    TrendOk = (current.NoOfEarlyLeaveDays - previous.NoOfEarlyLeaveDays) <= 0,
                    AlignVertical = true
                }
            });
        }

        // Order 3 places this table after worktime and before the average workday table.
        return new MailTemplateTableViewModel
        {
            Title = _translation.Mapper.GetValueOrDefault("alerts.workTimeAlerts"),
            TitleUrl = GetDashboardUrl(period.Current, _appSettingsSnapshot.GetActualServerUrl()),
            Period = GetPeriodName(period),
            Rows = result.ToArray(),
            Order = 3
        };
    }

    /// <summary>
    /// Six rows of daily averages. Start, end and duration show whenever their values exist, while
    /// active, away and interruptions are hidden for a period whose PercentWorkdaysWorked is null.
    /// Trends pass both the plus and absolute-value flags, and TrendOk sets the good direction per
    /// row: earlier start, later end, longer duration, more active time, less away time and fewer
    /// interruptions.
    /// </summary>
    private MailTemplateTableViewModel GetAverageWorkdayTable(MailPeriod period, DashboardViewModel current, DashboardViewModel previous)
    {
        var serverUrl = _appSettingsSnapshot.GetActualServerUrl();
        var is24HourFormat = _appSettingsSnapshot.GetDisplayHourFormat() == DisplayHourFormat.Hour24;
        var decimalSeparator = _appSettingsSnapshot.GetDisplayDecimalSeparator();
        var timeSpanFormat = _appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat();
        return new MailTemplateTableViewModel
        {
            Title = _translation.Mapper.GetValueOrDefault("startEnd.avgWorkTime"),
            TitleUrl = GetDashboardUrl(period.Current, serverUrl),
            Period = GetPeriodName(period),
            Order = 4,
            Rows = new[]
            {                
                new MailTemplateTableRowViewModel
                {
                    // Start and end values are seconds since midnight printed with FormatTime,
                    // while their difference is formatted as a duration. Example: a start 900 s
                    // later than before gives a 900 s trend, and TrendOk is false because the
                    // difference is positive.
                    Title = _translation.Mapper.GetValueOrDefault("startEnd.avgStartTime"), 
                    Current = FormatTime(current.AvgStartTime, is24HourFormat), 
                    CurrentUrl = GetStartEndUrl(period.Current, serverUrl), 
                    Previous = FormatTime(previous.AvgStartTime, is24HourFormat), 
                    PreviousUrl = GetStartEndUrl(period.Previous, serverUrl), 
                    Trend = FormatDuration(current.AvgStartTime - previous.AvgStartTime, decimalSeparator, timeSpanFormat, true, true),
                    TrendOk = (current.AvgStartTime - previous.AvgStartTime) <= 0
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("startEnd.avgEndTime"), 
                    Current = FormatTime(current.AvgEndTime,  is24HourFormat), 
                    CurrentUrl = GetStartEndUrl(period.Current, serverUrl), 
                    Previous = FormatTime(previous.AvgEndTime,  is24HourFormat), 
                    PreviousUrl = GetStartEndUrl(period.Previous,serverUrl), 
                    Trend = FormatDuration(current.AvgEndTime - previous.AvgEndTime, decimalSeparator, timeSpanFormat, true, true),
                    TrendOk = (current.AvgEndTime - previous.AvgEndTime) >= 0
                },
                new MailTemplateTableRowViewModel() 
                { 
                    Title = _translation.Mapper.GetValueOrDefault("startEnd.avgWorkTime"),
                    Current = FormatDuration(current.AvgDuration, decimalSeparator, timeSpanFormat, asAbsoluteValue: true),
                    CurrentUrl = GetStartEndUrl(period.Current, serverUrl),
                    Previous = FormatDuration(previous.AvgDuration, decimalSeparator, timeSpanFormat, asAbsoluteValue: true), 
                    PreviousUrl = GetStartEndUrl(period.Previous,serverUrl),
                    Trend = FormatDuration(current.AvgDuration - previous.AvgDuration, decimalSeparator, timeSpanFormat, true, true),
                    TrendOk = (current.AvgDuration - previous.AvgDuration) >= 0
                },
                new MailTemplateTableRowViewModel()
                {
                    Title = _translation.Mapper.GetValueOrDefault("usage.avgActive"),
                    Current = (current.PercentWorkdaysWorked != null ? FormatDuration(current.AvgActive, decimalSeparator, timeSpanFormat, asAbsoluteValue: true) : null),
                    CurrentUrl = GetUsageUrl(period.Current, serverUrl),
                    Previous = (previous.PercentWorkdaysWorked != null ? FormatDuration(previous.AvgActive, decimalSeparator, timeSpanFormat, asAbsoluteValue: true) : null),
                    PreviousUrl = GetUsageUrl(period.Previous,serverUrl),
                    Trend = (current.PercentWorkdaysWorked != null && previous.PercentWorkdaysWorked != null ? FormatDuration(current.AvgActive - previous.AvgActive, decimalSeparator, timeSpanFormat, true, true) : null),
                    TrendOk = (current.AvgActive - previous.AvgActive) >= 0
                },
                new MailTemplateTableRowViewModel()
                {
                    Title =  _translation.Mapper.GetValueOrDefault("usage.avgAway"),
                Current = (current.PercentWorkdaysWorked != null ? FormatDuration(current.AvgAway, decimalSeparator, timeSpanFormat, asAbsoluteValue: true) : null),
                    CurrentUrl = GetUsageUrl(period.Current, serverUrl),
                    Previous = (previous.PercentWorkdaysWorked != null ? FormatDuration(previous.AvgAway, decimalSeparator, timeSpanFormat, asAbsoluteValue: true) : null),
                    PreviousUrl = GetUsageUrl(period.Previous,serverUrl),
                    Trend = (current.PercentWorkdaysWorked != null && previous.PercentWorkdaysWorked != null ? FormatDuration(current.AvgAway - previous.AvgAway, decimalSeparator, timeSpanFormat, true, true) : null),
                    TrendOk = (current.AvgAway - previous.AvgAway) <= 0
                },
                new MailTemplateTableRowViewModel()
                {
                    Title = _translation.Mapper.GetValueOrDefault("usage.avgInterruptions"),
                    Current = (current.PercentWorkdaysWorked != null ? FormatDouble(current.AvgNoOfInteruptions, decimalSeparator, false, null) : null),
                    CurrentUrl = GetUsageUrl(period.Current, serverUrl),
                    Previous = (previous.PercentWorkdaysWorked != null ? FormatDouble(previous.AvgNoOfInteruptions, decimalSeparator, false, null) : null),
                    PreviousUrl = GetUsageUrl(period.Previous,serverUrl),
                    Trend = (current.PercentWorkdaysWorked != null && previous.PercentWorkdaysWorked != null ? FormatDouble(current.AvgNoOfInteruptions - previous.AvgNoOfInteruptions, decimalSeparator, true, null) : null),
                    TrendOk = (current.AvgNoOfInteruptions - previous.AvgNoOfInteruptions) <= 0
                },                                
            }
        };
    }

    /// <summary>
    /// Names the leading user per category for each period, with trend columns turned off. Each sub
    /// info array holds one formatted value, which is null when the period has no such person. The
    /// table is built only when more than one user appears in either period.
    /// </summary>
    private MailTemplateTableViewModel GetTopAchieversTable(MailPeriod period, DashboardViewModel current, DashboardViewModel previous)
    {
        var serverUrl = _appSettingsSnapshot.GetActualServerUrl();
        var timeFormat24 = _appSettingsSnapshot.GetDisplayHourFormat() == DisplayHourFormat.Hour24;
        var decimalSeparator = _appSettingsSnapshot.GetDisplayDecimalSeparator();
        var timeSpanFormat = _appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat();

        return new MailTemplateTableViewModel
        {
            TrendEnabled = false,
            Title = _translation.Mapper.GetValueOrDefault("dashboard.topAchivers"),
            TitleUrl = GetDashboardUrl(period.Current, serverUrl),
            Period = GetPeriodName(period),
            Order = 5,
            Rows = new[]
            {
                new MailTemplateTableRowViewModel
                {
                    // Durations go through FormatDuration and the earliest start and latest leave
                    // go through FormatTime, matching what each Value holds.
                    Title = _translation.Mapper.GetValueOrDefault("dashboard.mostOnTheJob"),
                    Current = current.MostOnTheJob?.Name,
                    CurrentSubInfo = [FormatDuration(current.MostOnTheJob?.Value, decimalSeparator, timeSpanFormat, false)],
                    CurrentUrl = GetTotalHoursUrl(period.Current, serverUrl),
                    Previous = previous.MostOnTheJob?.Name,
                    PreviousSubInfo = [FormatDuration(previous.MostOnTheJob?.Value, decimalSeparator, timeSpanFormat, false)],
                    PreviousUrl = GetTotalHoursUrl(period.Previous, serverUrl),
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("dashboard.leastIdle"),
                    Current = current.LeastAway?.Name,
                    CurrentSubInfo = [FormatDuration(current.LeastAway?.Value, decimalSeparator, timeSpanFormat, false)],
                    CurrentUrl = GetUsageUrl(period.Current, serverUrl),
                    Previous = previous.LeastAway?.Name,
                    PreviousSubInfo = [FormatDuration(previous.LeastAway?.Value, decimalSeparator, timeSpanFormat, false)],
                    PreviousUrl = GetUsageUrl(period.Previous, serverUrl),
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("dashboard.earliestPerson"),
                    Current = current.EarliestPerson?.Name,
                    CurrentSubInfo = [FormatTime(current.EarliestPerson?.Value, timeFormat24)],
                    CurrentUrl = GetStartEndUrl(period.Current, serverUrl),
                    Previous = previous.EarliestPerson?.Name,
                    PreviousSubInfo = [FormatTime(previous.EarliestPerson?.Value, timeFormat24)],
                    PreviousUrl = GetStartEndUrl(period.Previous, serverUrl),
            },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("dashboard.latestToGoHome"),
                    Current = current.LatestToGoHome?.Name,
                    CurrentSubInfo = [FormatTime(current.LatestToGoHome?.Value, timeFormat24)],
                    CurrentUrl = GetStartEndUrl(period.Current, serverUrl),
                    Previous = previous.LatestToGoHome?.Name,
                    PreviousSubInfo = [FormatTime(previous.LatestToGoHome?.Value, timeFormat24)],
                    PreviousUrl = GetStartEndUrl(period.Previous, serverUrl),
                }
            }
        };
    }
}
