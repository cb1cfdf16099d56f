/*
 * Builds the data model for a periodic report email that compares a current period with the
 * previous one. BuildAsync gets both date ranges from MailPeriod and loads one DashboardViewModel
 * per range through GetDashboardViewModelAsync. It then turns that pair into comparison tables,
 * top application and domain groups, top tags, a subject, a subtitle and links. The table builders
 * share small formatters that turn a missing value into null. They also share URL helpers that all
 * go through GetUrl, which adds the same team and today's date to every link. Report type, team,
 * subject template and today's date are fixed by the constructor and shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Dashboard;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.Timelines.Filtering;
using Oblatix.CyveTor.Server.TimeZone;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.Tags;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Mailing;

/// <summary>
/// One instance is bound to one report type, one optional team and one subject template. Every
/// field is assigned only in the constructor, so repeated BuildAsync calls differ only in the date
/// passed in and in what the injected services return.
/// </summary>
public class MailTemplateViewModelBuilderInstance
{
    private readonly TopGroupsReportService _topGroupsReportService;
    private readonly AnalyticsService _analyticsService;
    private readonly RangeServiceProvider _rangeServiceProvider;
    private readonly TeamDatabase _teamDatabase;
    private readonly Shared.Reporting.ReportQueries.Tags.TagReports _tagReports;
    private readonly Shared.AppSettings.IGlobalAppSettingsSnapshot _appSettingsSnapshot;
    private readonly Translation _translation;
    /// <summary>
    /// Chooses the period phrases in GetPeriodName and the tag totals grouping in GetTopTagsAsync,
    /// and is handed to MailPeriod and to the subject's range formatting.
    /// </summary>
    private readonly MailReportType _reportType;
    /// <summary>
    /// Null means the report covers all users, and the constructor stores 0 as null. GetUrl,
    /// GetTopGroupsAsync and GetTopTagsAsync read this value, and BuildAsync passes it to both
    /// dashboard loads.
    /// </summary>
    private readonly int? _teamId;
    /// <summary>
    /// May contain [range], which GetTitle replaces with the formatted current range, and [team],
    /// which is replaced with the team name only when a team is set. Without a team the [team] text
    /// stays in the subject as written.
    /// </summary>
    private readonly string _subjectTemplate;
    private readonly DayWorkSummaryReader _dayWorkSummaryReader;
    private readonly IUserDatabase _userDatabase;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly ITenantAccessor _tenantAccessor;
    private readonly TimelineFilterFuncFactory _timelineFilterFactory;
    /// <summary>
    /// Four-digit year, two-digit month and two-digit day joined by hyphens. Used for the from, to
    /// and dayDate query parameters in GetUrl; only the date part of each value is written, so any
    /// time of day is dropped.
    /// </summary>
    private readonly string _dateFormat;
    /// <summary>
    /// Captured once at construction in the configured time zone, or local time. An instance kept
    /// across midnight still writes the earlier date into the dayDate link parameter, while
    /// GetDashboardViewModelAsync reads today afresh on each call.
    /// </summary>
    private readonly DateOnly _today;

    public MailTemplateViewModelBuilderInstance(
        TopGroupsReportService topGroupsReportService,
        AnalyticsService analyticsService,
        RangeServiceProvider rangeServiceProvider,
        TeamDatabase teamDatabase,
        Shared.Reporting.ReportQueries.Tags.TagReports tagReports,
        Shared.AppSettings.IGlobalAppSettingsSnapshot appSettingsSnapshot,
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
        // A zero team id is stored as null, so it reaches the report services, the timeline
        // filters and the URLs as no team rather than as a team id.
        _teamId = teamId == 0 ? null : teamId;
        _subjectTemplate = subjectTemplate;
        _dayWorkSummaryReader = dayWorkSummaryReader;
        _userDatabase = userDatabase;
        _multitenancySettings = multitenancySettings;
        _tenantAccessor = tenantAccessor;
        _timelineFilterFactory = timelineFilterFactory;
        _dateFormat = "yyyy-MM-dd";
        // GetUrl is the only reader of this value.
        _today = _appSettingsSnapshot.GetTimeZoneInfoOrLocal().Today();
    }

    /// <summary>
    /// Current and previous dashboards are loaded first, and every table is then derived from that
    /// pair. Title and Subject come from two separate GetSubjectAsync calls with identical input.
    /// The groups section issues two more report queries after the tables are built.
    /// </summary>
    public async Task<MailTemplateViewModel> BuildAsync(
        DateTime currentDate,
        bool forceCurrentPeriod,
        CancellationToken cancellationToken)
    {
        // A single RangeService is created per build and handed to both dashboard loads, so the
        // current and previous figures share it.
        var rangeService = _rangeServiceProvider.Create();

        // Current and Previous are DateTime tuples. Throughout this class Item1 is used as the
        // start of a range and Item2 as its end.
        var period = new MailPeriod(_reportType, currentDate, _appSettingsSnapshot.GetGeneralFirstDayOfWeek(), forceCurrentPeriod);

        // The two loads run one after the other, current first. An exception from either one
        // aborts the whole build.
        var currDashbrd = await GetDashboardViewModelAsync(period.Current, _teamId, rangeService, cancellationToken).ConfigureAwait(false);
        var prevDashbrd = await GetDashboardViewModelAsync(period.Previous, _teamId, rangeService, cancellationToken).ConfigureAwait(false);

        // True when either period saw more than one user, for example one user now but three last
        // period. This adds the top achievers table and switches the alert rows to per-user counts
        // and breakdowns.
        var multipleUsers = currDashbrd.NoOfAllUsers > 1 || prevDashbrd.NoOfAllUsers > 1;

        var serverUrl = _appSettingsSnapshot.GetActualServerUrl();

        // The weekend, work-free and total day counts come from the current dashboard only; the
        // previous period's counts are not put into the model.
        var model = new MailTemplateViewModel
        {
            ServerUrl = serverUrl,
            DashboardUrl = GetDashboardUrl(period.Current, serverUrl),
            Title = await GetSubjectAsync(period, cancellationToken).ConfigureAwait(false),
            Subject = await GetSubjectAsync(period, cancellationToken).ConfigureAwait(false),
            WeekendDays = currDashbrd.WeekendDays.Length,
            WorkFreeDays = currDashbrd.WorkFreeDays.Length,
            WorkTotalDays = currDashbrd.WorkTotalDays.Length,
            Period = GetPeriodName(period),
            Translation = _translation
        };

        // The subtitle naming the team is set only for a team-scoped report; otherwise Subtitle is
        // not assigned here.
        if (_teamId is not null && _teamId != 0)
        {
            model.Subtitle = await GetSubtitleAsync(_teamId.Value, cancellationToken).ConfigureAwait(false);
        }

        // These three tables are always present. Their Order values 1, 2 and 4 leave 3 for the
        // alerts table and 5 for top achievers.
        var tables = new List<MailTemplateTableViewModel>
        {
            GetAttendanceDetailsTable(period, currDashbrd, prevDashbrd),
            GetWorktimeDetailsTable(period, currDashbrd, prevDashbrd),
            GetAverageWorkdayTable(period, currDashbrd, prevDashbrd)
        };

        if (multipleUsers)
        {
            tables.Add(GetTopAchieversTable(period, currDashbrd, prevDashbrd));
        }

        // The alerts table is added when either work-time rule is enabled. As long as the settings
        // snapshot answers the same way when GetWorktimeAlertsTable reads it again, that table
        // gets at least one row.
        if (_appSettingsSnapshot.GetWorkTimeRequiredPresence().Enabled ||
            _appSettingsSnapshot.GetWorkTimeExpectedWorkHours().Enabled)
        {
            tables.Add(GetWorktimeAlertsTable(
                period,
                currDashbrd,
                prevDashbrd,
                multipleUsers));
        }

        // Sorting by Order fixes the display sequence whatever the insertion order. With all five
        // tables present the result is attendance, worktime, alerts, average workday and top
        // achievers, even though alerts were appended last.
        model.Tables = tables.OrderBy(x => x.Order).ToArray();

        // Two ranked lists follow the tables: the biggest processes and application domains, and
        // up to ten top tags.
        model.Groups = new[]
            {
                new MailTemplateGroupViewModel
                {
                    // The groups query covers the current range converted to dates. It passes no
                    // user ids and no day-of-week or hour-of-day strings, and asks for at most 10
                    // results.
                    Url = GetApplicationsUrl(period.Current, serverUrl),
                    Items = await GetTopGroupsAsync(
                            new[]
                            {
                                ReportGroupType.Process,
                                ReportGroupType.ApplicationDomain
                            },
                            period.Current.Item1.ToDateOnly(),
                            period.Current.Item2.ToDateOnly(),
                            null,
                            10,
                            null,
                            null,
                            cancellationToken)
                        .ConfigureAwait(false),
                    Name = _translation.Mapper.GetValueOrDefault("groups.tracked.title")
                },

                new MailTemplateGroupViewModel
                {
                    Url = GetTagsUrl(period.Current, serverUrl),
                    Items = await GetTopTagsAsync(period.Current, cancellationToken).ConfigureAwait(false),
                    Name = _translation.Mapper.GetValueOrDefault("CyveTor/Tags")
                }
            };

        return model;
    }

    /// <summary>
    /// Writes the number with exactly one decimal using the given separator, adds a plus sign only
    /// when displaySign is set and the value is above zero, then appends the optional unit. With
    /// separator ',', displaySign true and unit '%', 12.34 gives '+12,3%', -2.5 gives '-2,5%' and 0
    /// gives '0,0%'. A null value returns null, so a difference of two nullable values with either
    /// side null also yields null.
    /// </summary>
    private string FormatDouble(double? value, string decimalSeparator, bool displaySign = false, string? unit = null)
    {
        if (!value.HasValue)
        {
            return null;
        }

        // A new NumberFormatInfo starts from culture-independent defaults and changes only the
        // decimal separator, so the output does not follow the server's current culture.
        var culture = new NumberFormatInfo { NumberDecimalSeparator = decimalSeparator };
        var result = value.Value.ToString("0.0", culture);

        if (displaySign && value.Value > 0)
        {
            result = "+" + result;
        }

        if (!string.IsNullOrEmpty(unit))
        {
            result += unit;
        }

        return result;
    }

    /// <summary>
    /// Null seconds give null. Otherwise the value goes to TimeSpanSeconds.ToTimeSpanString
    /// together with the separator, the display format, the 'h' unit text and the two caller flags,
    /// and that formatter decides the actual layout.
    /// </summary>
    private string FormatDuration(long? valueInSeconds, string decimalSeparator, TimeSpanFormat format, bool displaySign = false, bool forceNonDecimalFormat = false)
    {
        if (!valueInSeconds.HasValue)
        {
            return null;
        }

        var result = new TimeSpanSeconds(valueInSeconds.Value).ToTimeSpanString(new FormatTimeSpanOptions(decimalSeparator, format, "h", displaySign, forceNonDecimalFormat, false, true));

        return result;
    }

    /// <summary>
    /// Treats the seconds as a time of day. With the 24-hour setting, 30600 becomes '08:30'.
    /// Otherwise the value is placed on a DateTime and printed with invariant AM/PM, so 61200
    /// becomes '5:00 PM'. Both branches keep only the time of day, so 90000 seconds prints as 01:00
    /// or 1:00 AM. Null returns null.
    /// </summary>
    private string FormatTime(long? valueInSeconds, bool hourFormat24)
    {
        if (!valueInSeconds.HasValue)
        {
            return null;
        }

        var timeSpan = TimeSpan.FromSeconds(valueInSeconds.Value);

        if (hourFormat24)
        {
            return timeSpan.ToString(@"hh\:mm");
        }

        return new DateTime(timeSpan.Ticks).ToString("h:mm tt", DateTimeFormatInfo.InvariantInfo); // e.g. 5:00 PM 
    }
    
    // in the view, we can only display the five biggest offenders, we add the rest in a single line "X other" with the sum
    private string[] FormatUserNoOfDays(UserNoOfDays[] userNoOfDays)
    {
        // Users are ranked by day count, highest first, and each is shown as the name followed by
        // the abbreviated count in parentheses. With counts 9, 8, 6, 5, 4, 3 and 1, the first five
        // are listed and the summary line reads '2', the translated other-users text and '(4d)'.
        // Five or fewer users get no summary line, and an empty input gives an empty array.
        var display = 5;
        
        var users = userNoOfDays
            .OrderByDescending(x => x.NoOfDays)
            .ToArray();
        
        var names = users
            .Take(display)
            .Select(x => $"{x.Name} ({FormatDays(x.NoOfDays, useAbbreviation: true)})")
            .ToList();

        // The number of hidden users and their day total are both taken from the sorted sequence
        // after its first five entries.
        if (userNoOfDays.Length > display)
        {
            names.Add($"{users.Skip(display).Count()} {_translation.Mapper.GetValueOrDefault("emailMessage.otherUsers")} ({FormatDays(users.Skip(display).Sum(x => x.NoOfDays), useAbbreviation: true)})");
        }
        
        return names.ToArray();
    }

    /// <summary>
    /// Every analytics link has this shape. Trailing slashes are trimmed from the server URL, then
    /// '/private' and the page path are appended. The query carries groupBy=2, from and to taken
    /// from the given range, dayDate from the instance's today, and teamId only when a team is set.
    /// </summary>
    private string GetUrl(string url, Tuple<DateTime, DateTime> range, string serverUrl)
    {
        return
            $"{serverUrl.TrimEnd('/')}/private{url}?groupBy=2&from={range.Item1.ToString(_dateFormat)}&to={range.Item2.ToString(_dateFormat)}&dayDate={_today.ToString(_dateFormat)}{(_teamId == null || _teamId == 0 ? "" : $"&teamId={_teamId}")}";
    }

    /// <summary>
    /// These wrappers only choose the page path. Range, team and dayDate handling all live in
    /// GetUrl, so changing the parameters there changes every link in the email.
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
    /// With useAbbreviation the suffix is 'd' for any count; otherwise a space and the translated
    /// singular or plural word is appended. The singular form is used when the absolute value is 1,
    /// so -1 takes the singular word and 0 the plural one. With displaySign only positive numbers
    /// get a plus sign, so 3 gives '+3d' in the abbreviated form. Translations are looked up before
    /// the null check, and null still returns null.
    /// </summary>
    private string FormatDays(int? number, bool displaySign = false, bool useAbbreviation = false)
    {
        var separatorsArray = useAbbreviation ? ["d", "d"] : new[] {
            " " + _translation.Mapper.GetValueOrDefault("day"),
            " " + _translation.Mapper.GetValueOrDefault("days")};

        if (!number.HasValue)
        {
            return null;
        }

        var result = Math.Abs(number.Value) == 1 ? $"{number}{separatorsArray[0]}" : $"{number}{separatorsArray[1]}";

        if (displaySign && number.Value > 0)
        {
            result = "+" + result;
        }

        return result;
    }

    /// <summary>
    /// Exactly one gives '1' and the translated singular word. Any other count, including 0 and
    /// negative values, is followed by the plural text. Null returns null.
    /// </summary>
    private string FormatUser(int? number)
    {
        if (!number.HasValue)
        {
            return null;
        }

        if (number == 1)
        {
            return "1 " + _translation.Mapper.GetValueOrDefault("userLowercase");
        }

        return $"{number} " + _translation.Mapper.GetValueOrDefault("usersLowercase");
    }

    /// <summary>
    /// Maps the report type to three translated phrases: in this period, this period and previous
    /// period. Any other report type gets the literal, untranslated word 'Period' in all three.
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
                    PreviousPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.previousYear")
                };
            case MailReportType.Monthly:
                return new MailTemplatePeriodText
                {
                    InThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.inThisMonth"),
                    ThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.thisMonth"),
                    PreviousPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.previousMonth")
                };

            case MailReportType.Weekly:
                return new MailTemplatePeriodText
                {
                    InThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.inThisWeek"),
                    ThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.thisWeek"),
                    PreviousPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.previousWeek")
                };

            default:
                return new MailTemplatePeriodText
                {
                    InThisPeriod = "Period",
                    ThisPeriod = "Period",
                    PreviousPeriod = "Period"
                };
        }
    }

    /// <summary>
    /// Joins the translated team label, a colon and the team name; a label 'Team' and the name
    /// 'Sales' give 'Team: Sales'.
    /// </summary>
    private async Task<string> GetSubtitleAsync(int teamId, CancellationToken cancellationToken)
    {
        string teamName = await GetTeamNameAsync(teamId, cancellationToken).ConfigureAwait(false);
        return string.Format("{0}: {1}", _translation.Mapper.GetValueOrDefault("links.team"), teamName);
    }

    /// <summary>
    /// Reads the team from the database on every call, without caching. With a team set, BuildAsync
    /// reaches this three times: once for the subtitle and once for each subject call.
    /// </summary>
    private async Task<string> GetTeamNameAsync(int teamId, CancellationToken cancellationToken)
    {
        var team = await _teamDatabase.GetAsync(teamId, cancellationToken).ConfigureAwait(false);

        return team.Name;
    }

    /// <summary>
    /// The team name is substituted before GetTitle replaces [range], so a team name that itself
    /// contains '[range]' is replaced as well. Replace swaps every occurrence of '[team]'.
    /// </summary>
    private async Task<string> GetSubjectAsync(MailPeriod period, CancellationToken cancellationToken)
    {
        string subject;

        if (_teamId == 0 || _teamId is null)
        {
            subject = GetTitle(period, _subjectTemplate);
        }
        else
        {
            string teamName = await GetTeamNameAsync(_teamId.Value, cancellationToken).ConfigureAwait(false);
            subject = GetTitle(period, _subjectTemplate.Replace("[team]", teamName));
        }

        // MailKit won't send long subjects. This seems to be not documented anywhere, so we limit subject to an arbitrary 512 characters
        return subject.Substring(0, Math.Min(subject.Length, 512));
    }

    /// <summary>
    /// DateRangeHelper.Format produces the range text from the report type's mailing range type and
    /// the current range as DateOnly values. Only the current period appears in the subject, and
    /// every '[range]' in the template is replaced.
    /// </summary>
    private string GetTitle(MailPeriod period, string subjectTemplate)
    {
        var rangeText = DateRangeHelper.Format(
            period.ReportType.ToMailingDateRangeType(),
            new Interval<DateOnly>(period.Current.Item1.ToDateOnly(), period.Current.Item2.ToDateOnly()),
            _translation);

        return subjectTemplate.Replace("[range]", rangeText);
    }

    /// <summary>
    /// Sends the team, user ids and date bounds to TopGroupsReportService and converts each
    /// returned group into an email item formatted with the display decimal separator, keeping the
    /// service's order. The day-of-week and hour-of-day strings are parsed by AnalyticsService's
    /// static parsers first; BuildAsync passes null for both.
    /// </summary>
    private async Task<MailTemplateGroupItemViewModel[]> GetTopGroupsAsync(ReportGroupType[] types, DateOnly from, DateOnly to, string[] userIds, int maxResultCount, string daysOfWeek, string hoursOfDay, CancellationToken cancellationToken)
    {
        var groups = await _topGroupsReportService.GetReportAsync(
            types,
            _teamId,
            userIds,
            from,
            to,
            AnalyticsService.ParseDaysOfWeek(daysOfWeek),
            AnalyticsService.ParseHoursOfDay(hoursOfDay),
            0,
            maxResultCount,
            null,
            cancellationToken
        ).ConfigureAwait(false);

        return groups.Select(gi => new MailTemplateGroupItemViewModel(gi, _appSettingsSnapshot.GetDisplayDecimalSeparator())).ToArray();
    }

    /// <summary>
    /// Builds one period's dashboard. It reads the work-time settings and time zone from the
    /// snapshot, creates a per-user day-work summary query for the range, and picks the user set
    /// and row filter by tenancy mode. Each summary key is then mapped back to its ServerUser, so a
    /// summary for a user id missing from the loaded users throws KeyNotFoundException.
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

        var expectedPresenceByUser = _appSettingsSnapshot.GetExpectedPresenceByUser();
        var timezone = _appSettingsSnapshot.GetTimeZoneInfoOrLocal();
        
        // The query groups day summaries by user over the range converted to DateOnly. Its filter
        // is replaced below according to the tenancy mode.
        var query = DayWorkSummaryQuery.GroupByUser(
            range.Item1.ToDateOnly(),
            range.Item2.ToDateOnly(),
            null,
            true);

        Dictionary<int, ServerUser> allUsers;

        // In multitenant mode the teamId argument is not used. The users come from a query for the
        // tenant's user id, and only timelines whose owner equals that id are read.
        if (_multitenancySettings.Enabled)
        {
            // A tenant without a user id stops the build with InvalidOperationException before any
            // data is read.
            var tenantUserId = _tenantAccessor.Tenant.UserId ??
                               throw new InvalidOperationException("Tenant not set");

            var users = await _userDatabase
                .GetAsync(UserDatabaseQuery.All.WithUserId(_tenantAccessor.Tenant.UserId.Value), cancellationToken)
                .ConfigureAwait(false);

            allUsers = users.ToDictionary(u => u.UserId);

            // The filter lambda reads the tenant from the accessor when it is evaluated, not when
            // it is created. It must therefore run while the same tenant is still set.
            query = query with
            {
                Filter = t => _tenantAccessor.Tenant.UserId == t.OwnerId
            };
        }
        else
        {
            // Without multitenancy every user is loaded, so any summary key returned by the reader
            // can be mapped to its user below.
            allUsers = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
                .ToDictionary(u => u.UserId);

            var filters = new HashSet<TimelineFilter>();

            // A team id becomes a single team filter. Otherwise one user filter is added per
            // loaded user id, and the HashSet keeps each filter once.
            if (teamId.HasValue)
            {
                filters.Add(new TimelineFilter(teamId: teamId.Value));
            }
            else
            {
                filters.AddRange(allUsers.Keys.Select(userId => new TimelineFilter(userId: userId)));
            }

            var filter =
                await _timelineFilterFactory.CreateForTimelineFiltersAsync(filters, false, cancellationToken).ConfigureAwait(false);

            query = query with
            {
                Filter = filter
            };
        }

        // The reader returns summaries keyed by user id. The next step looks each key up in
        // allUsers.
        var dict = await _dayWorkSummaryReader
            .GetAsync(query, cancellationToken)
            .ConfigureAwait(false);

        var workDaysSummaries = dict.ToDictionary(kv => allUsers[kv.Key], kv => kv.Value);

        // Expected hours are passed only when that rule is enabled, otherwise null. The presence
        // start and end are converted to seconds with the day-start shift applied. Today's date is
        // read from the time zone at this point.
        return DashboardViewModel.CreateFromResult(
            range.Item1.ToDateOnly(), range.Item2.ToDateOnly(), timezone.Today(), workDaysSummaries,
            expectedWorkHours.Enabled ? expectedWorkHours.Hours : null,
            requiredPresence.StartTimeOfDay.StartTimeSpanToSecondsWithDayStartShift(dayStartShift),
            requiredPresence.EndTimeOfDay.EndTimeSpanToSecondsWithDayStartShift(dayStartShift),
            dayStartShift,
            rangeService,
            expectedPresenceByUser,
            false);
    }

    /// <summary>
    /// Collapses the tag report to one entry per leading tag. Each row's key is a tag combination,
    /// and the TotalSeconds entry at the same index holds its seconds per bucket. A row's whole
    /// time counts toward the first single tag of its combination. Groups are matched
    /// case-insensitively, keep the key of their first row, and are ranked by total seconds; the
    /// top ten become items.
    /// </summary>
    private async Task<MailTemplateGroupItemViewModel[]> GetTopTagsAsync(Tuple<DateTime, DateTime> dateRange, CancellationToken cancellationToken)
    {
        // report type -> tag type (data vs global)
        // .Annual     -> Monthly tag type 
        // .Monthly    -> Weekly tag type
        // .Weekly     -> Monthly tag type
        var tagType = _reportType == MailReportType.Annual ?
            TagReportTotalBy.Month :
            _reportType == MailReportType.Monthly ?
                TagReportTotalBy.Week :
                TagReportTotalBy.Month;

        // The report query is built for tag grouping scoped to the team, and the tag report is
        // then read over the range's dates with the grouping chosen above.
        var query = await _analyticsService.CreateReportQueryAsync(ReportGroupType.Tag, _teamId, null, cancellationToken).ConfigureAwait(false);

        var result = await _tagReports.GetAsync(new GetTagsQuery(dateRange.Item1.ToDate(), dateRange.Item2.ToDate(), null, null, null, tagType, null, query), cancellationToken).ConfigureAwait(false);

        // With no rows, an empty list is returned before any total is computed.
        if (result.Rows.Length == 0)
        {
            return Array.Empty<MailTemplateGroupItemViewModel>();
        }

        // The total spans every row and bucket, so each percentage is a share of all tagged time
        // in the range, not only of the ten tags shown.
        var total = result.TotalSeconds.Sum(d => d.Sum());

        return result.Rows
            .Select((r, i) => new
            {
                TopTag = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(r.Key)[0],
                Duration = result.TotalSeconds[i].Sum()
            })
            .GroupBy(g => g.TopTag, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Sum(d => d.Duration))
            .Select(g =>
            {
                // Percentage example: a tag with 900 of 3600 total seconds gives 25.
                // Convert.ToInt32 rounds halves to the even number, so 12.5 becomes 12 and 13.5
                // becomes 14.
                var duration = g.Sum(d => d.Duration);

                return new MailTemplateGroupItemViewModel
                {
                    DisplayName = g.Key,
                    Percentage = Convert.ToInt32(((double)duration / total) * 100),
                    DisplayValue = FormatDuration(duration, _appSettingsSnapshot.GetDisplayDecimalSeparator(), _appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat())
                };
            })
            .Take(10)
            .ToArray();
    }

    /// <summary>
    /// Table of order 1 with the attendance percentage, worked workdays and absent workdays for
    /// both periods. A null PercentWorkdaysWorked marks a period without data: its day-count cells
    /// stay null, and a day trend is null when either side has no data. TrendOk is true for a rise
    /// in attendance or worked days and for a fall in absent days.
    /// </summary>
    private MailTemplateTableViewModel GetAttendanceDetailsTable(MailPeriod mailPeriod, DashboardViewModel currDashbrd, DashboardViewModel prevDashbrd)
    {
        var serverUrl = _appSettingsSnapshot.GetActualServerUrl();

        var decimalSeparator = _appSettingsSnapshot.GetDisplayDecimalSeparator();

        return new MailTemplateTableViewModel
        {
            Title = _translation.Mapper.GetValueOrDefault("attendance.title"),
            TitleUrl = GetAttendanceUrl(mailPeriod.Current, serverUrl),
            Period = GetPeriodName(mailPeriod),
            Order = 1,

            Rows = new[]
            {
                new MailTemplateTableRowViewModel
                {
                    // The percentage trend is the difference of two nullable doubles, so a missing
                    // side gives a null trend and TrendOk false. For example, 92.5 now and 90
                    // before gives '+2.5%' with a '.' separator and TrendOk true.
                    Title = _translation.Mapper.GetValueOrDefault("attendance.userAttendance"),
                    Current = FormatDouble(currDashbrd.PercentWorkdaysWorked, decimalSeparator, false, "%"),
                    CurrentUrl = GetAttendanceUrl(mailPeriod.Current, serverUrl),
                    Previous = FormatDouble(prevDashbrd.PercentWorkdaysWorked, decimalSeparator, false, "%"),
                    PreviousUrl = GetAttendanceUrl(mailPeriod.Previous, serverUrl),
                    Trend = FormatDouble(currDashbrd.PercentWorkdaysWorked - prevDashbrd.PercentWorkdaysWorked, decimalSeparator, true, "%"),
                    TrendOk = (currDashbrd.PercentWorkdaysWorked - prevDashbrd.PercentWorkdaysWorked) >= 0,
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("attendance.totalWorkdays"),
                    Current = currDashbrd.PercentWorkdaysWorked is null ? null : FormatDays(currDashbrd.NoOfWorkDaysWorked, useAbbreviation: true),
                    CurrentUrl = GetAttendanceUrl(mailPeriod.Current, serverUrl),
                    Previous = prevDashbrd.PercentWorkdaysWorked is null ? null : FormatDays(prevDashbrd.NoOfWorkDaysWorked, useAbbreviation: true),
                    PreviousUrl = GetAttendanceUrl(mailPeriod.Previous, serverUrl),
                    Trend = currDashbrd.PercentWorkdaysWorked is null || prevDashbrd.PercentWorkdaysWorked is null ? null : FormatDays(currDashbrd.NoOfWorkDaysWorked - prevDashbrd.NoOfWorkDaysWorked, true, true),
                    TrendOk = (currDashbrd.NoOfWorkDaysWorked - prevDashbrd.NoOfWorkDaysWorked) >= 0,
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("attendance.absentWorkdays"),
                    Current = currDashbrd.PercentWorkdaysWorked is null ? null : FormatDays(currDashbrd.NoOfWorkDaysNotWorked, useAbbreviation: true),
                    CurrentUrl = GetAttendanceUrl(mailPeriod.Current, serverUrl),
                    Previous = prevDashbrd.PercentWorkdaysWorked is null ? null : FormatDays(prevDashbrd.NoOfWorkDaysNotWorked, useAbbreviation: true),
                    PreviousUrl = GetAttendanceUrl(mailPeriod.Previous, serverUrl),
                    Trend = currDashbrd.PercentWorkdaysWorked is null || prevDashbrd.PercentWorkdaysWorked is null ? null : FormatDays(currDashbrd.NoOfWorkDaysNotWorked - prevDashbrd.NoOfWorkDaysNotWorked, true, true),
                    TrendOk = (currDashbrd.NoOfWorkDaysNotWorked - prevDashbrd.NoOfWorkDaysNotWorked) <= 0,
                }
            }
        };
    }

    /// <summary>
    /// Worktime table of order 2. Total work hours is always shown; with expected work hours
    /// enabled, overtime percentage, total overtime and expected hours are added. Rows carry their
    /// own Order and are sorted at the end, giving overtime percentage, total overtime, total work
    /// hours, then expected hours.
    /// </summary>
    private MailTemplateTableViewModel GetWorktimeDetailsTable(MailPeriod mailPeriod, DashboardViewModel currDashbrd, DashboardViewModel prevDashbrd)
    {
        var serverUrl = _appSettingsSnapshot.GetActualServerUrl();

        var decimalSeparator = _appSettingsSnapshot.GetDisplayDecimalSeparator();

        var format = _appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat();

        var rows = new List<MailTemplateTableRowViewModel>();

        rows.Add(new MailTemplateTableRowViewModel
        {
            Title = _translation.Mapper.GetValueOrDefault("emailMessage.totalWorkHours"),
            Current = currDashbrd.PercentWorkdaysWorked is null ? null : FormatDuration(currDashbrd.ActualWorkTime, decimalSeparator, format),
            CurrentUrl = GetTotalHoursUrl(mailPeriod.Current, serverUrl),
            Previous = prevDashbrd.PercentWorkdaysWorked is null ? null : FormatDuration(prevDashbrd.ActualWorkTime, decimalSeparator, format),
            PreviousUrl = GetTotalHoursUrl(mailPeriod.Previous, serverUrl),
            Trend = currDashbrd.PercentWorkdaysWorked is null || prevDashbrd.PercentWorkdaysWorked is null ? null : FormatDuration(currDashbrd.ActualWorkTime - prevDashbrd.ActualWorkTime, decimalSeparator, format, true),
            TrendOk = (currDashbrd.ActualWorkTime - prevDashbrd.ActualWorkTime) >= 0,
            Order = 2
        });

        if (_appSettingsSnapshot.GetWorkTimeExpectedWorkHours().Enabled)
        {
            rows.AddRange(
            [
                new MailTemplateTableRowViewModel
                {
                    // The cell shows PercentHoursWorked minus 100, so 104.2 shows '+4.2%' and 95
                    // shows '-5.0%'. The trend compares the two periods' raw percentages rather
                    // than the shifted values.
                    Title = _translation.Mapper.GetValueOrDefault("overtime.title") + " %",
                    Current =
                        currDashbrd.PercentWorkdaysWorked is null
                            ? null
                            : FormatDouble(
                                currDashbrd.PercentHoursWorked - 100,
                                decimalSeparator,
                                true,
                                "%"),
                    CurrentUrl = GetOvertimeUrl(mailPeriod.Current, serverUrl),
                    Previous =
                        prevDashbrd.PercentWorkdaysWorked is null
                            ? null
                            : FormatDouble(
                                prevDashbrd.PercentHoursWorked - 100,
                                decimalSeparator,
                                true,
                                "%"),
                    PreviousUrl = GetOvertimeUrl(mailPeriod.Previous, serverUrl),
                    Trend =
                        currDashbrd.PercentWorkdaysWorked is null || prevDashbrd.PercentWorkdaysWorked is null
                            ? null
                            : FormatDouble(
                                currDashbrd.PercentHoursWorked - prevDashbrd.PercentHoursWorked,
                                decimalSeparator,
                                true,
                                "%"),
                    TrendOk = (currDashbrd.PercentHoursWorked - prevDashbrd.PercentHoursWorked) >= 0,
                    Order = 0
                },

                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("overtime.totalOvertime"),
                    Current = currDashbrd.PercentWorkdaysWorked is null
                        ? null
                        : FormatDuration(currDashbrd.Overtime, decimalSeparator, format, true),
                    CurrentUrl = GetOvertimeUrl(mailPeriod.Current, serverUrl),
                    Previous = prevDashbrd.PercentWorkdaysWorked is null
                        ? null
                        : FormatDuration(prevDashbrd.Overtime, decimalSeparator, format, true),
                    PreviousUrl = GetOvertimeUrl(mailPeriod.Previous, serverUrl),
                    Trend = currDashbrd.PercentWorkdaysWorked is null || prevDashbrd.PercentWorkdaysWorked is null
                        ? null
                        : FormatDuration(
                            currDashbrd.Overtime - prevDashbrd.Overtime,
                            decimalSeparator,
                            format,
                            true),
                    TrendOk = (currDashbrd.Overtime - prevDashbrd.Overtime) >= 0,
                    Order = 1
                },

                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("emailMessage.expectedWorkHours"),
                    Current = currDashbrd.PercentWorkdaysWorked is null
                        ? null
                        : FormatDuration(
                            currDashbrd.RequiredWorkTime,
                            decimalSeparator,
                            format,
                            false),
                    CurrentUrl = GetOvertimeUrl(mailPeriod.Current, serverUrl),
                    Previous = prevDashbrd.PercentWorkdaysWorked is null
                        ? null
                        : FormatDuration(
                            prevDashbrd.RequiredWorkTime,
                            decimalSeparator,
                            format,
                            false),
                    PreviousUrl = GetOvertimeUrl(mailPeriod.Previous, serverUrl),
                    Trend = currDashbrd.PercentWorkdaysWorked is null || prevDashbrd.PercentWorkdaysWorked is null
                        ? null
                        : FormatDuration(
                            currDashbrd.RequiredWorkTime - prevDashbrd.RequiredWorkTime,
                            decimalSeparator,
                            format,
                            true),
                    TrendOk = (currDashbrd.RequiredWorkTime - prevDashbrd.RequiredWorkTime) >= 0,
                    Order = 3
                }
            ]);
        }

        // Rows are sorted by their own Order before the table is returned, and the table title
        // links to the overtime page.
        return new MailTemplateTableViewModel
        {
            Title = _translation.Mapper.GetValueOrDefault("dashboard.worktime"),
            TitleUrl = GetOvertimeUrl(mailPeriod.Current, serverUrl),
            Period = GetPeriodName(mailPeriod),
            Rows = rows.OrderBy(x => x.Order).ToArray(),
            Order = 2
        };
    }

    /// <summary>
    /// Alerts table of order 3 with up to three rows. Days under the expected work time appear when
    /// that rule is enabled; late arrivals and early leaves appear when required presence is
    /// enabled. Each cell shows a day count in translated words, plus the affected user count in
    /// parentheses and a per-user breakdown when multipleUsers is set. TrendOk is true when such
    /// days stayed level or fell.
    /// </summary>
    private MailTemplateTableViewModel GetWorktimeAlertsTable(
        MailPeriod mailPeriod, 
        DashboardViewModel currDashbrd,
        DashboardViewModel prevDashbrd, 
        bool multipleUsers
    )
    {
        var rows = new List<MailTemplateTableRowViewModel>();

        var requiredPresence = _appSettingsSnapshot.GetWorkTimeRequiredPresence();
        var expectedWorkHours = _appSettingsSnapshot.GetWorkTimeExpectedWorkHours();
        var dayStartShift = _appSettingsSnapshot.GetDayStartShift();
        
        var serverUrl = _appSettingsSnapshot.GetActualServerUrl();

        var decimalSeparator = _appSettingsSnapshot.GetDisplayDecimalSeparator();

        // Chooses between 24-hour and AM/PM output for the expected start and end times shown in
        // the subtitles.
        var hourFormat24 = _appSettingsSnapshot.GetDisplayHourFormat() == DisplayHourFormat.Hours24;

        if (expectedWorkHours.Enabled)
        {
            // The subtitle shows the upper-cased translated expected label and the configured
            // hours as a duration. It is present only when custom work times can be updated or
            // none exist, otherwise null. With several users a Current cell reads like the
            // translated '4 days' followed by ' (2 users)'.
            rows.Add(new MailTemplateTableRowViewModel
            {
                Title = _translation.Mapper.GetValueOrDefault("overview.worktimeLessThanExpected"),
                Subtitle = _appSettingsSnapshot.CanUpdateWorkTimeCustomWorkTime() ||
                           _appSettingsSnapshot.GetWorkTimeCustomWorkTime().Count == 0
                    ? _translation.Mapper.GetValueOrDefault("dashboard.expected").ToUpper() + ": " +
                      FormatDuration(expectedWorkHours.Hours.ExpectedWorkHoursToSeconds(), decimalSeparator, _appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat())
                    : null,
                Current = currDashbrd.PercentWorkdaysWorked is null
                    ? null
                    : FormatDays(
                          currDashbrd.NoOfWorkedLessThanRequiredTimeDays) +
                      (multipleUsers
                          ? " (" + FormatUser(currDashbrd.NoOfWorkedLessThanRequiredTimeUsers) + ")"
                          : ""),
                CurrentSubInfo = multipleUsers
                    ? FormatUserNoOfDays(currDashbrd.WorkedLessThanRequiredTimeDaysByUsers)
                    : null,
                CurrentUrl = GetOvertimeUrl(mailPeriod.Current, serverUrl),
                Previous =
                    prevDashbrd.PercentWorkdaysWorked is null
                        ? null
                        : FormatDays(prevDashbrd.NoOfWorkedLessThanRequiredTimeDays) +
                          (multipleUsers
                              ? " (" + FormatUser(prevDashbrd.NoOfWorkedLessThanRequiredTimeUsers) + ")"
                              : ""),
                PreviousSubInfo = multipleUsers
                    ? FormatUserNoOfDays(prevDashbrd.WorkedLessThanRequiredTimeDaysByUsers)
                    : null,
                PreviousUrl = GetOvertimeUrl(mailPeriod.Previous, serverUrl),
                Trend =
                    currDashbrd.PercentWorkdaysWorked is null || prevDashbrd.PercentWorkdaysWorked is null
                        ? null
                        : FormatDays(
                            currDashbrd.NoOfWorkedLessThanRequiredTimeDays -
                            prevDashbrd.NoOfWorkedLessThanRequiredTimeDays,
                            true,
                            true),
                TrendOk = (currDashbrd.NoOfWorkedLessThanRequiredTimeDays -
                           prevDashbrd.NoOfWorkedLessThanRequiredTimeDays) <= 0,
                AlignVertical = true
            });
        }

        if (requiredPresence.Enabled)
        {
            rows.AddRange(
            [
                new MailTemplateTableRowViewModel
                {
                    // The expected start time comes straight from the configured start of day,
                    // without the day-start shift that GetDashboardViewModelAsync applies when the
                    // counts are computed.
                    Title = _translation.Mapper.GetValueOrDefault("startEnd.lateArrival"),
                    Subtitle = _appSettingsSnapshot.CanUpdateWorkTimeCustomWorkTime() ||
                               _appSettingsSnapshot.GetWorkTimeCustomWorkTime().Count == 0
                        ? _translation.Mapper.GetValueOrDefault("dashboard.expected")
                              .ToUpper() +
                          ": " + FormatTime(
                              (int)requiredPresence.StartTimeOfDay.TotalSeconds,
                              hourFormat24)
                        : null,
                    Current = currDashbrd.PercentWorkdaysWorked is null
                        ? null
                        : FormatDays(currDashbrd.NoOfLateArrivalDays) +
                          (multipleUsers ? " (" + FormatUser(currDashbrd.NoOfLateArrivalUsers) + ")" : ""),
                    CurrentSubInfo = multipleUsers
                        ? FormatUserNoOfDays(currDashbrd.LateArrivalDaysByUsers)
                        : null,
                    CurrentUrl = GetOvertimeUrl(mailPeriod.Current, serverUrl),
                    Previous =
                        prevDashbrd.PercentWorkdaysWorked is null
                            ? null
                            : FormatDays(prevDashbrd.NoOfLateArrivalDays) +
                              (multipleUsers ? " (" + FormatUser(prevDashbrd.NoOfLateArrivalUsers) + ")" : ""),
                    PreviousSubInfo = multipleUsers
                        ? FormatUserNoOfDays(prevDashbrd.LateArrivalDaysByUsers)
                        : null,
                    PreviousUrl = GetOvertimeUrl(mailPeriod.Previous, serverUrl),
                    Trend =
                        currDashbrd.PercentWorkdaysWorked is null || prevDashbrd.PercentWorkdaysWorked is null
                            ? null
                            : FormatDays(currDashbrd.NoOfLateArrivalDays - prevDashbrd.NoOfLateArrivalDays, true,
                                true),
                    TrendOk = (currDashbrd.NoOfLateArrivalDays - prevDashbrd.NoOfLateArrivalDays) <= 0,
                    AlignVertical = true
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("startEnd.earlyLeave"),
                    Subtitle = _appSettingsSnapshot.CanUpdateWorkTimeCustomWorkTime() ||
                               _appSettingsSnapshot.GetWorkTimeCustomWorkTime().Count == 0
                        ? _translation.Mapper.GetValueOrDefault("dashboard.expected").ToUpper() +
                          ": " + FormatTime((int)requiredPresence.EndTimeOfDay.TotalSeconds,
                              hourFormat24)
                        : null,
                    Current = currDashbrd.PercentWorkdaysWorked is null
                        ? null
                        : FormatDays(currDashbrd.NoOfEarlyLeaveDays) +
                          (multipleUsers ? " (" + FormatUser(currDashbrd.NoOfEarlyLeaveUsers) + ")" : ""),
                    CurrentSubInfo = multipleUsers
                        ? FormatUserNoOfDays(currDashbrd.EarlyLeaveDaysByUsers)
                        : null,
                    CurrentUrl = GetOvertimeUrl(mailPeriod.Current, serverUrl),
                    Previous = prevDashbrd.PercentWorkdaysWorked is null
                        ? null
                        : FormatDays(prevDashbrd.NoOfEarlyLeaveDays) +
                          (multipleUsers ? " (" + FormatUser(prevDashbrd.NoOfEarlyLeaveUsers) + ")" : ""),
                    PreviousSubInfo = multipleUsers
                        ? FormatUserNoOfDays(prevDashbrd.EarlyLeaveDaysByUsers)
                        : null,
                    PreviousUrl = GetOvertimeUrl(mailPeriod.Previous, serverUrl),
                    Trend =
                        currDashbrd.PercentWorkdaysWorked is null || prevDashbrd.PercentWorkdaysWorked is null
                            ? null
                            : FormatDays(currDashbrd.NoOfEarlyLeaveDays - prevDashbrd.NoOfEarlyLeaveDays, true,
                                true),
                    TrendOk = (currDashbrd.NoOfEarlyLeaveDays - prevDashbrd.NoOfEarlyLeaveDays) <= 0,
                    AlignVertical = true
                }
            ]
        );
        }

        // Rows keep their insertion order here, unlike in the worktime table, and the table title
        // links to the dashboard page.
        return new MailTemplateTableViewModel
        {
            Title = _translation.Mapper.GetValueOrDefault("alerts.workTimeAlerts"),
            TitleUrl = GetDashboardUrl(mailPeriod.Current, _appSettingsSnapshot.GetActualServerUrl()),
            Period = GetPeriodName(mailPeriod),
            Rows = rows.ToArray(),
            Order = 3
        };
    }

    /// <summary>
    /// Average workday table of order 4. The start, end and duration rows rely on the formatters
    /// returning null for missing values. The active, away and interruption rows are also blanked
    /// when a period has no PercentWorkdaysWorked. An earlier start, later end, longer duration,
    /// more active time, less away time and fewer interruptions count as good trends.
    /// </summary>
    private MailTemplateTableViewModel GetAverageWorkdayTable(MailPeriod mailPeriod, DashboardViewModel currDashbrd, DashboardViewModel prevDashbrd)
    {
        var serverUrl = _appSettingsSnapshot.GetActualServerUrl();

        var hourFormat24 = _appSettingsSnapshot.GetDisplayHourFormat() == DisplayHourFormat.Hours24;

        var decimalSeparator = _appSettingsSnapshot.GetDisplayDecimalSeparator();

        var format = _appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat();

        return new MailTemplateTableViewModel
        {
            Title = _translation.Mapper.GetValueOrDefault("startEnd.avgWorkTime"),
            TitleUrl = GetDashboardUrl(mailPeriod.Current, serverUrl),
            Period = GetPeriodName(mailPeriod),
            Order = 4,

            Rows = new[]
            {
                new MailTemplateTableRowViewModel
                {
                    // Example: start times of 30600 and 31500 seconds print as 08:30 and 08:45 in
                    // 24-hour mode. The trend is a signed duration of -900 seconds, and TrendOk is
                    // true because the start moved earlier.
                    Title = _translation.Mapper.GetValueOrDefault("startEnd.avgStartTime"),
                    Current = FormatTime(currDashbrd.AvgStartTime, hourFormat24),
                    CurrentUrl = GetStartEndUrl(mailPeriod.Current, serverUrl),
                    Previous = FormatTime(prevDashbrd.AvgStartTime, hourFormat24),
                    PreviousUrl = GetStartEndUrl(mailPeriod.Previous, serverUrl),
                    Trend = FormatDuration(currDashbrd.AvgStartTime - prevDashbrd.AvgStartTime, decimalSeparator, format, true, true),
                    TrendOk = (currDashbrd.AvgStartTime - prevDashbrd.AvgStartTime) <= 0,
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("startEnd.avgEndTime"),
                    Current = FormatTime(currDashbrd.AvgEndTime, hourFormat24),
                    CurrentUrl = GetStartEndUrl(mailPeriod.Current, serverUrl),
                    Previous = FormatTime(prevDashbrd.AvgEndTime, hourFormat24),
                    PreviousUrl = GetStartEndUrl(mailPeriod.Previous, serverUrl),
                    Trend = FormatDuration(currDashbrd.AvgEndTime - prevDashbrd.AvgEndTime, decimalSeparator, format, true, true),
                    TrendOk = (currDashbrd.AvgEndTime - prevDashbrd.AvgEndTime) >= 0,
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("startEnd.avgWorkTime"),
                    Current = FormatDuration(currDashbrd.AvgDuration, decimalSeparator, format, forceNonDecimalFormat: true),
                    CurrentUrl = GetStartEndUrl(mailPeriod.Current, serverUrl),
                    Previous = FormatDuration(prevDashbrd.AvgDuration, decimalSeparator, format, forceNonDecimalFormat: true),
                    PreviousUrl = GetStartEndUrl(mailPeriod.Previous, serverUrl),
                    Trend = FormatDuration(currDashbrd.AvgDuration - prevDashbrd.AvgDuration, decimalSeparator, format, true, true),
                    TrendOk = (currDashbrd.AvgDuration - prevDashbrd.AvgDuration) >= 0,
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("usage.avgActive"),
                    Current = currDashbrd.PercentWorkdaysWorked is null ? null : FormatDuration(currDashbrd.AvgActive, decimalSeparator, format, forceNonDecimalFormat: true),
                    CurrentUrl = GetUsageUrl(mailPeriod.Current, serverUrl),
                    Previous = prevDashbrd.PercentWorkdaysWorked is null ? null : FormatDuration(prevDashbrd.AvgActive, decimalSeparator, format, forceNonDecimalFormat: true),
                    PreviousUrl = GetUsageUrl(mailPeriod.Previous, serverUrl),
                    Trend = currDashbrd.PercentWorkdaysWorked is null || prevDashbrd.PercentWorkdaysWorked is null ? null : FormatDuration(currDashbrd.AvgActive - prevDashbrd.AvgActive, decimalSeparator, format, true, true),
                    TrendOk = (currDashbrd.AvgActive - prevDashbrd.AvgActive) >= 0,
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("usage.avgAway"),
                    Current = currDashbrd.PercentWorkdaysWorked is null ? null : FormatDuration(currDashbrd.AvgAway, decimalSeparator, format, forceNonDecimalFormat: true),
                    CurrentUrl = GetUsageUrl(mailPeriod.Current, serverUrl),
                    Previous = prevDashbrd.PercentWorkdaysWorked is null ? null : FormatDuration(prevDashbrd.AvgAway, decimalSeparator, format, forceNonDecimalFormat: true),
                    PreviousUrl = GetUsageUrl(mailPeriod.Previous, serverUrl),
                    Trend = currDashbrd.PercentWorkdaysWorked is null || prevDashbrd.PercentWorkdaysWorked is null ? null : FormatDuration(currDashbrd.AvgAway - prevDashbrd.AvgAway, decimalSeparator, format, true, true),
                    TrendOk = (currDashbrd.AvgAway - prevDashbrd.AvgAway) <= 0,
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("usage.avgInterruptions"),
                    Current = currDashbrd.PercentWorkdaysWorked is null ? null : FormatDouble(currDashbrd.AvgNoOfInteruptions, decimalSeparator),
                    CurrentUrl = GetUsageUrl(mailPeriod.Current, serverUrl),
                    Previous = prevDashbrd.PercentWorkdaysWorked is null ? null : FormatDouble(prevDashbrd.AvgNoOfInteruptions, decimalSeparator),
                    PreviousUrl = GetUsageUrl(mailPeriod.Previous, serverUrl),
                    Trend = currDashbrd.PercentWorkdaysWorked is null || prevDashbrd.PercentWorkdaysWorked is null ? null : FormatDouble(currDashbrd.AvgNoOfInteruptions - prevDashbrd.AvgNoOfInteruptions, decimalSeparator, true),
                    TrendOk = (currDashbrd.AvgNoOfInteruptions - prevDashbrd.AvgNoOfInteruptions) <= 0,
                },
            }
        };
    }

    /// <summary>
    /// Top achievers table of order 5 with trends disabled, so no Trend or TrendOk is set. Each row
    /// names the person for both periods and puts the formatted value in a one-element sub-info
    /// array. When a period has no such person, the name is null and the array holds a single null.
    /// </summary>
    private MailTemplateTableViewModel GetTopAchieversTable(MailPeriod mailPeriod, DashboardViewModel currDashbrd, DashboardViewModel prevDashbrd)
    {
        var serverUrl = _appSettingsSnapshot.GetActualServerUrl();

        var hourFormat24 = _appSettingsSnapshot.GetDisplayHourFormat() == DisplayHourFormat.Hours24;

        var decimalSeparator = _appSettingsSnapshot.GetDisplayDecimalSeparator();

        var format = _appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat();

        return new MailTemplateTableViewModel
        {
            TrendEnabled = false,
            Title = _translation.Mapper.GetValueOrDefault("dashboard.topAchivers"),
            TitleUrl = GetDashboardUrl(mailPeriod.Current, serverUrl),
            Period = GetPeriodName(mailPeriod),
            Order = 5,

            Rows = new[]
            {
                new MailTemplateTableRowViewModel
                {
                    // The most-on-the-job and least-idle rows show durations through
                    // FormatDuration. The earliest-person and latest-to-go-home rows show a time
                    // of day through FormatTime.
                    Title = _translation.Mapper.GetValueOrDefault("dashboard.mostOnTheJob"),
                    Current = currDashbrd.MostOnTheJob?.Name,
                    CurrentSubInfo = [FormatDuration(currDashbrd.MostOnTheJob?.Value, decimalSeparator, format, false, false)],
                    CurrentUrl = GetTotalHoursUrl(mailPeriod.Current, serverUrl),
                    Previous = prevDashbrd.MostOnTheJob?.Name,
                    PreviousSubInfo = [FormatDuration(prevDashbrd.MostOnTheJob?.Value, decimalSeparator, format, false, false)],
                    PreviousUrl = GetTotalHoursUrl(mailPeriod.Previous, serverUrl),
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("dashboard.leastIdle"),
                    Current = currDashbrd.LeastAway?.Name,
                    CurrentSubInfo = [FormatDuration(currDashbrd.LeastAway?.Value, decimalSeparator, format, false, false)],
                    CurrentUrl = GetUsageUrl(mailPeriod.Current, serverUrl),
                    Previous = prevDashbrd.LeastAway?.Name,
                    PreviousSubInfo = [FormatDuration(prevDashbrd.LeastAway?.Value, decimalSeparator, format, false, false)],
                    PreviousUrl = GetUsageUrl(mailPeriod.Previous, serverUrl),
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("dashboard.earliestPerson"),
                    Current = currDashbrd.EarliestPerson?.Name,
                    CurrentSubInfo = [FormatTime(currDashbrd.EarliestPerson?.Value, hourFormat24)],
                    CurrentUrl = GetStartEndUrl(mailPeriod.Current, serverUrl),
                    Previous = prevDashbrd.EarliestPerson?.Name,
                    PreviousSubInfo = [FormatTime(prevDashbrd.EarliestPerson?.Value, hourFormat24)],
                    PreviousUrl = GetStartEndUrl(mailPeriod.Previous, serverUrl),
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("dashboard.latestToGoHome"),
                    Current = currDashbrd.LatestToGoHome?.Name,
                    CurrentSubInfo = [FormatTime(currDashbrd.LatestToGoHome?.Value, hourFormat24)],
                    CurrentUrl = GetStartEndUrl(mailPeriod.Current, serverUrl),
                    Previous = prevDashbrd.LatestToGoHome?.Name,
                    PreviousSubInfo = [FormatTime(prevDashbrd.LatestToGoHome?.Value, hourFormat24)],
                    PreviousUrl = GetStartEndUrl(mailPeriod.Previous, serverUrl),
                }
            }
        };
    }
}
