/*
 * Builds and sends report mails, a test mail and password-set mails, all rendered to HTML through
 * a Razor view renderer and turned into Mail objects by CreateMail. SendMailsAsync is the
 * scheduled entry point: with multitenancy enabled it runs SendMailsForTenantAsync once per user
 * inside a scope created from that user's context, otherwise once. For a tenant, the settings
 * snapshot and an analytics activity range feed GetReportTypes, whose ShouldSend predicates decide
 * which annual, monthly or weekly mails are due. Mails whose configured time of day has passed are
 * sent, and the sent report types' last-sent dates are written back to the settings through an
 * updater. The EmailReportState objects taken from the settings are shared between generation and
 * sending and are changed in place before being committed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.TimeZone;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.LastActiveTime;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Mailing
{
    public class Mailer
    {
        private readonly LastActiveTimeReport _lastActiveTimeReport;
        private readonly AnalyticsService _analyticsService;
        private readonly MailTemplateViewModelInstanceBuilder _mailTemplateViewModelBuilder;
        private readonly RazorViewToStringRenderer _viewRenderer;
        private readonly RangeServiceProvider _rangeServiceProvider;
        private readonly MailUrlBuilder _mailUrlBuilder;
        private readonly IUserService _userService;
        private readonly IMailSender _mailSender;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IUserDatabase _userDatabase;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly ILogger<Mailer> _logger;
        private readonly ITenantAccessor _tenantAccessor;
        private readonly UserContextFactory _userContextFactory;
        private readonly IUserContextScopeFactory _userContextScopeFactory;
        private readonly TranslationCache _translationCache;

        public Mailer(
            LastActiveTimeReport lastActiveTimeReport,
            TranslationCache translationCache,
            AnalyticsService analyticsService,
            MailTemplateViewModelInstanceBuilder mailTemplateViewModelBuilder,
            RazorViewToStringRenderer viewRenderer,
            RangeServiceProvider rangeServiceProvider,
            MailUrlBuilder mailUrlBuilder,
            IUserService userService,
            IMailSender mailSender,
            GlobalAppSettings globalAppSettings,
            IUserDatabase userDatabase,
            IMultitenancySettings multitenancySettings,
            ILogger<Mailer> logger,
            ITenantAccessor tenantAccessor,
            UserContextFactory userContextFactory,
            IUserContextScopeFactory userContextScopeFactory)
        {
            this._lastActiveTimeReport = lastActiveTimeReport;
            this._analyticsService = analyticsService;
            this._mailTemplateViewModelBuilder = mailTemplateViewModelBuilder;
            this._viewRenderer = viewRenderer;
            this._rangeServiceProvider = rangeServiceProvider;
            this._mailUrlBuilder = mailUrlBuilder;
            this._userService = userService;
            this._mailSender = mailSender;
            this._globalAppSettings = globalAppSettings;
            _userDatabase = userDatabase;
            _multitenancySettings = multitenancySettings;
            _logger = logger;
            _tenantAccessor = tenantAccessor;
            _userContextFactory = userContextFactory;
            _userContextScopeFactory = userContextScopeFactory;
            _translationCache = translationCache;
        }

        /// <summary>
        /// Returns the earliest first-active date and the latest last-active date over all
        /// analytics groups, or null when there is no data. A null range makes every ShouldSend
        /// check treat its period as existing, so mails can still go out when activity is unknown.
        /// Example: groups with first-active times on the 10th and 3rd of a month give the 3rd as
        /// Item1.
        /// </summary>
        private async Task<Tuple<DateOnly, DateOnly>> GetActiveTimeRangeAsync(CancellationToken cancellationToken)
        {
            var reportGroupTypes = _analyticsService.GetActiveTimeReportGroupTypes();

            var reportQuery = await _analyticsService.CreateReportQueryAsync(reportGroupTypes, cancellationToken: cancellationToken).ConfigureAwait(false);

            // GroupByUnit.All asks for the report's groups without splitting by time unit, so the
            // Min and Max below run across every returned group.
            var getLastActiveTimeQuery = _analyticsService.CreateGetLastActiveTimeQuery(GroupByUnit.All, reportQuery);

            var lastActiveTimeGroups = await _lastActiveTimeReport.GetAsync(getLastActiveTimeQuery, cancellationToken).ConfigureAwait(false);

            if (lastActiveTimeGroups == null || lastActiveTimeGroups.Length == 0)
            {
                return null;
            }

            var firstActiveTimes = lastActiveTimeGroups
                                   .Where(x => x.FirstActiveTime.HasValue)
                                   .Select(x => x.FirstActiveTime.Value)
                                   .ToArray();

            var lastActiveTimes = lastActiveTimeGroups
                                  .Where(x => x.LastActiveTime.HasValue)
                                  .Select(x => x.LastActiveTime.Value)
                                  .ToArray();

            // Groups can exist whose first-active or last-active values are all missing; then no
            // range can be built and null is returned, as for an empty result.
            if (!firstActiveTimes.Any() || !lastActiveTimes.Any())
            {
                return null;
            }

            return Tuple.Create(firstActiveTimes.Min().ToDateOnly(), lastActiveTimes.Max().ToDateOnly());
        }

        /// <summary>
        /// Due when yearly mails are selected, none was sent yet in the current calendar year, and
        /// activity started in or before the previous year (or is unknown). Example: today in year
        /// Y, last sent in Y-1, first activity in Y-2 gives true; first activity in Y gives false,
        /// since there is no full past year to report.
        /// </summary>
        private bool ShouldSendAnnualMail(EmailReportState emailState, bool isYearlySelected, Tuple<DateOnly, DateOnly> activeTimeRange, DateOnly today)
        {
            if (!isYearlySelected)
            {
                return false;
            }
            var yearlyRangeNotSent = !emailState.YearlyLastSent.HasValue || emailState.YearlyLastSent.Value.Year < today.Year;

            var lastYear = today.Year - 1;
            var yearlyRangeExists = activeTimeRange == null || activeTimeRange.Item1.Year <= lastYear;
            var shouldSendAnnual = yearlyRangeExists && yearlyRangeNotSent;

            return shouldSendAnnual;
        }

        private bool ShouldSendMonthlyMail(EmailReportState reportState, bool isMonthlySelected, Tuple<DateOnly, DateOnly> activeTimeRange, DateOnly today)
        {
            if (!isMonthlySelected)
            {
                return false;
            }
            // Month starts are compared, not dates, so a mail last sent on the last day of the
            // previous month counts as not sent for the current month, while one sent earlier this
            // month blocks a second send.
            var monthRangeNotSent = !reportState.MonthlyLastSent.HasValue || reportState.MonthlyLastSent.Value.ToDateOnly().MonthStart() < today.MonthStart();

            // The monthly report needs activity before the start of the current month; data that
            // begins this month gives no past month to report.
            var monthRangeExists = activeTimeRange == null || activeTimeRange.Item1 < today.MonthStart();
            var shouldSendMonthly = monthRangeExists && monthRangeNotSent;

            return shouldSendMonthly;
        }

        private bool ShouldSendWeeklyMail(EmailReportState reportState, bool isWeeklySelected, Tuple<DateOnly, DateOnly> activeTimeRange, DayOfWeek firstDayOfWeek, DateOnly today)
        {
            if (!isWeeklySelected)
            {
                return false;
            }
            // Due when today's week, counted from the configured first day of the week, starts
            // after the week of the last send and today's year is not earlier than the last-sent
            // year. A send earlier this week blocks another one until the next week starts.
            var weekRangeNotSent = !reportState.WeeklyLastSent.HasValue ||
                                   ((today.WeekStart(firstDayOfWeek) > reportState.WeeklyLastSent.Value.ToDateOnly().WeekStart(firstDayOfWeek)) && today.Year >= reportState.WeeklyLastSent.Value.Year);

            // Activity must begin in an earlier year or in an earlier week than the current one,
            // so data starting this week does not trigger a weekly mail.
            var weekRangeExists = activeTimeRange == null || ((activeTimeRange.Item1.Year < today.Year) || (activeTimeRange.Item1.WeekStart(firstDayOfWeek) < today.WeekStart(firstDayOfWeek)));
            var shouldSendWeekly = weekRangeExists && weekRangeNotSent;

            return shouldSendWeekly;
        }

        /// <summary>
        /// Renders the template named by the view model and wraps the HTML in a single Mail
        /// addressed to all recipients together; the array therefore always has one element.
        /// </summary>
        private Mail[] GenerateMailMessages(MailAddress fromEmailAddress, string[] recipients, IMailTemplateViewModel mailTemplateViewModel)
        {
            var htmlContent = _viewRenderer.RenderViewToString(mailTemplateViewModel.TemplateName, mailTemplateViewModel);
            var m = CreateMail(fromEmailAddress, recipients, mailTemplateViewModel.Subject, htmlContent);
            return [m];
        }

        private Mail CreateMail(MailAddress fromEmailAddress, string[] recipients, string subject, string htmlContent)
        {
            var mail = new Mail
           {
               From = fromEmailAddress
           };
            // MailAddress throws on a malformed address, so one bad recipient stops the whole mail
            // from being built.
            recipients.Each(r => mail.To.Add(new MailAddress(r)));
            mail.Subject = subject;
            mail.HtmlContent = htmlContent;
            return mail;
        }

        /// <summary>
        /// Sending is skipped when no email settings exist, no email reports are configured, or the
        /// range service marks today as a work-free day. Callers pass today in the configured time
        /// zone.
        /// </summary>
        private bool CanSend(RangeService rangeService, DateOnly today)
        {
            var globalSettings = _globalAppSettings.GetSnapshot();

            if (globalSettings.GetEmail() == null)
            {
                return false;
            }

            if (!globalSettings.GetEmailReportingReports().Any())
            {
                return false;
            }

            var workFreeDay = rangeService.IsWorkFreeDay(today, false);

            if (workFreeDay)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// In multitenant mode the range service is created inside each user's context scope, so it
        /// and the settings reads in SendMailsForTenantAsync run under that scope rather than a
        /// shared one.
        /// </summary>
        public async Task SendMailsAsync(CancellationToken cancellationToken)
        {
            if (_multitenancySettings.Enabled)
            {
                var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

                foreach (var user in users)
                {
                    var userContext = await _userContextFactory.CreateAsync(user, cancellationToken).ConfigureAwait(false);

                    using (_userContextScopeFactory.Create(userContext))
                    {
                        var rangeService = _rangeServiceProvider.Create();

                        await SendMailsForTenantAsync(rangeService, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            else
            {
                var rangeService = _rangeServiceProvider.Create();

                await SendMailsForTenantAsync(rangeService, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Any exception inside this method is logged with the tenant's user id and not rethrown,
        /// so one failing tenant does not stop the loop in SendMailsAsync from moving on to the
        /// next user.
        /// </summary>
        private async Task SendMailsForTenantAsync(RangeService rangeService, CancellationToken cancellationToken)
        {
            try
            {
                var globalSettings = _globalAppSettings.GetSnapshot();
                var timeZone = globalSettings.GetTimeZoneInfoOrLocal();

                var canSend = CanSend(rangeService, timeZone.Today());

                if (!canSend)
                {
                    return;
                }

                // Copied into a list so entries for sent reports can be replaced by id before the
                // whole list is saved.
                var states = globalSettings.GetEmailReportingStateReports().ToList();

                var activeTimeRange = await GetActiveTimeRangeAsync(cancellationToken).ConfigureAwait(false);
                bool atLeastOnelastSavedChanged = false;

                // Mails for every due report type are rendered before the time-of-day check, so a
                // run that happens too early still builds them and then discards them.
                var generatedMails = await GenerateMailMessagesWithMailReportAsync(activeTimeRange, cancellationToken).ConfigureAwait(false);

                var statesWithSameId = new Dictionary<string, EmailReportState>();

                foreach (var mm in generatedMails)
                {
                    // The configured send time is cut to whole minutes and compared with the
                    // current time in the configured zone. Example: a configured 08:30:45 becomes
                    // 08:30, so any run at 08:30 or later sends; since last-sent dates change only
                    // after sending, earlier runs that day simply retry later.
                    var time = mm.Item2.TimeOfDay;
                    var timeToSend = new TimeSpan(time.Hours, time.Minutes, 0);

                    if (timeZone.Now().TimeOfDay >= timeToSend)
                    {
                        try
                        {
                            await _mailSender.SendAsync(mm.Item1, false, cancellationToken).ConfigureAwait(false);
                        }
                        catch (MailSendException mse)
                        {
                            _logger.LogError(mse, $"Error sending mail for tenant '{_tenantAccessor.Tenant.UserId}'.");

                            // If no recipient received the mail, the state is left unchanged so a
                            // later run tries again; a partial success is recorded as sent, so the
                            // recipients that failed are not retried.
                            if (mse.SuccessfullySentTo.Any() == false)
                            {
                                continue;
                            }
                        }

                        // TryAdd keeps the first state object per id, so when several report types
                        // of one report are sent, all their last-sent dates land on the same
                        // object.
                        statesWithSameId.TryAdd(mm.Item3.Id, mm.Item3);
                        SetMailReportSettingLastSavedDate(statesWithSameId[mm.Item3.Id], mm.Item4, timeZone.Now());
                        atLeastOnelastSavedChanged = true;
                    }
                }

                if (atLeastOnelastSavedChanged)
                {
                    // The old entries with the same ids are removed and the updated objects
                    // appended, so the saved list holds one entry per sent report id alongside the
                    // untouched ones.
                    var statesWithoutLastSaved = statesWithSameId.Values.Select(state => states.SingleOrDefault(x => x.Id == state.Id));
                    states.RemoveRange(statesWithoutLastSaved);
                    states.AddRange(statesWithSameId.Values);

                    // Multitenant mode takes the ordinary updater, otherwise the global-scope one;
                    // both use a using declaration so the updater is disposed when this block
                    // ends.
                    using var updater = _multitenancySettings.Enabled ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None).ConfigureAwait(false) :
                        await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);

                    updater.SetEmailReportingStateReports(states.ToArray());
                    // Committing with CancellationToken.None means a cancellation requested after
                    // mails went out does not stop their last-sent dates from being saved.
                    await updater.CommitAsync(CancellationToken.None).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error sending mails for tenant '{_tenantAccessor.Tenant.UserId}'.");
            }
        }

        /// <summary>
        /// Pairs each due mail with the report, its stored state and the report type, which
        /// SendMailsForTenantAsync needs for the send time and for updating the right last-sent
        /// field. The translation is loaded once and reused for all reports.
        /// </summary>
        private async Task<Tuple<Mail, EmailReport, EmailReportState, MailReportType>[]> GenerateMailMessagesWithMailReportAsync(Tuple<DateOnly, DateOnly> activeTimeRange, CancellationToken cancellationToken)
        {
            var allMailMessages = new List<Tuple<Mail, EmailReport, EmailReportState, MailReportType>>();

            var globalSettings = _globalAppSettings.GetSnapshot();
            var firstDayOfWeek = globalSettings.GetGeneralFirstDayOfWeek();
            var emailReports = globalSettings.GetEmailReportingReports();
            var emailStates = globalSettings.GetEmailReportingStateReports();
            var fromEmailAddress = globalSettings.GetFromMailAddress();
            var timeZone = globalSettings.GetTimeZoneInfoOrLocal();

            var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

            foreach (var emailReport in emailReports)
            {
                // SingleOrDefault gives null when no state has this id and throws when two share
                // it; the throw is caught and logged in SendMailsForTenantAsync.
                var emailStateWithSameId = emailStates.SingleOrDefault(x => x.Id == emailReport.Id);

                var reportTypes = GetReportTypes(emailStateWithSameId, emailReport, activeTimeRange, firstDayOfWeek, timeZone.Today());

                foreach (var rt in reportTypes)
                {
                    // A TeamId of 0 is passed to the builder as null rather than as a team id.
                    var mailTemplateViewModel = await _mailTemplateViewModelBuilder.BuildAsync(timeZone.Now(), rt, emailReport.TeamId == 0 ? null : emailReport.TeamId,
                                                    subjectTemplate: emailReport.Subject,
                                                    translation: translation,
                                                    cancellationToken: cancellationToken)
                                                .ConfigureAwait(false);

                    var allEmailMessagesForEmailConfig = GenerateMailMessages(fromEmailAddress, emailReport.Recipients, mailTemplateViewModel)
                                                         .Select(mm => Tuple.Create(mm, emailReport, emailStateWithSameId, rt));

                    allMailMessages.AddRange(allEmailMessagesForEmailConfig);
                }
            }

            return allMailMessages.ToArray();
        }

        /// <summary>
        /// Checks annual, monthly and weekly in that order; more than one can be due on the same
        /// day, and each produces its own mail.
        /// </summary>
        private MailReportType[] GetReportTypes(EmailReportState mailReportState, EmailReport mailReport, Tuple<DateOnly, DateOnly> activeTimeRange, DayOfWeek firstDayOfWeek, DateOnly today)
        {
            var collectionOfMailReportTypes = new List<MailReportType>();

            if (ShouldSendAnnualMail(mailReportState, mailReport.IsYearlySelected, activeTimeRange, today))
            {
                collectionOfMailReportTypes.Add(MailReportType.Annual);
            }

            if (ShouldSendMonthlyMail(mailReportState, mailReport.IsMonthlySelected, activeTimeRange, today))
            {
                collectionOfMailReportTypes.Add(MailReportType.Monthly);
            }

            if (ShouldSendWeeklyMail(mailReportState, mailReport.IsWeeklySelected, activeTimeRange, firstDayOfWeek, today))
            {
                collectionOfMailReportTypes.Add(MailReportType.Weekly);
            }

            return collectionOfMailReportTypes.ToArray();
        }

        /// <summary>
        /// Sends the given report types on demand for the supplied date and team, with
        /// forceCurrentPeriod handed to the view model builder. There is no error handling here, so
        /// a failed render or send propagates to the caller and stops the remaining report types.
        /// </summary>
        public async Task SendMailAsync(DateTime currentDate, string recipients, int? teamId, bool forceCurrentPeriod, string subjectTemplate, CancellationToken cancellationToken, params MailReportType[] reportTypes)
        {
            var globalSettings = _globalAppSettings.GetSnapshot();
            var fromEmail = globalSettings.GetFromMailAddress();

            var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

            foreach (var r in reportTypes)
            {
                var mailTemplateViewModel = await _mailTemplateViewModelBuilder.BuildAsync(currentDate, r, teamId, forceCurrentPeriod, subjectTemplate, translation, cancellationToken).ConfigureAwait(false);

                // Splitting on "\n" trims each address, so a trailing '\r' from CRLF input goes,
                // and drops the empty lines.
                var msgs = GenerateMailMessages(fromEmail, recipients.Split("\n", StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries), mailTemplateViewModel);

                foreach (var mail in msgs)
                {
                    await _mailSender.SendAsync(mail, true, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Sends a test mail whose subject is read from the translation key; GetValueOrDefault
        /// gives the type's default when the key is missing.
        /// </summary>
        public async Task SendTestMailAsync(string recipients, CancellationToken cancellationToken)
        {
            var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

            var reportTestTemplateViewModel = new MailTestTemplateViewModel
            {
                ServerUrl = _mailUrlBuilder.GetServerUrlAsync(),
                Subject = translation.Mapper.GetValueOrDefault("emailMessage.testEmailSubject"),
                Translation = translation
            };

            var fromEmail = _globalAppSettings.GetSnapshot().GetFromMailAddress();

            var msgs = GenerateMailMessages(fromEmail, recipients.Split("\n", StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries), reportTestTemplateViewModel);

            foreach (var mail in msgs)
            {
                await _mailSender.SendAsync(mail, true, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Activation uses the CreatePassword template type, while both reset variants use
        /// ResetPassword with the same subject.
        /// </summary>
        public async Task SendActivationMailAsync(int userId, string recipient, string lockSecret, CancellationToken cancellationToken)
        {
            await SendPasswordSetMailAsync(userId,
                                           recipient,
                                           lockSecret,
                                           "CyveTor Server - Complete user registration",
                                           SetPasswordType.CreatePassword,
                                           cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// No user id is passed, so the mail-error field of a user is neither set nor cleared for
        /// this mail.
        /// </summary>
        public async Task SendPasswordResetMailForForgottenPasswordAsync(string recipient, string passwordResetSecret, CancellationToken cancellationToken)
        {
            await SendPasswordSetMailAsync(null,
                                           recipient,
                                           passwordResetSecret,
                                           "CyveTor Server - Password reset",
                                           SetPasswordType.ResetPassword,
                                           cancellationToken).ConfigureAwait(false);
        }

        public async Task SendPasswordResetMailForLockedUserAsync(int userId, string recipient, string lockSecret, CancellationToken cancellationToken)
        {
            await SendPasswordSetMailAsync(userId,
                                           recipient,
                                           lockSecret,
                                           "CyveTor Server - Password reset",
                                           SetPasswordType.ResetPassword,
                                           cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The secret is turned into a set-password link by the URL builder; the mail goes to the
        /// single recipient only.
        /// </summary>
        private async Task SendPasswordSetMailAsync(int? userId, string recipient, string secret, string subject, SetPasswordType passwordSetMailTemplateType, CancellationToken cancellationToken)
        {
            var mailTemplateViewModel = new MailSetPasswordTemplateViewModel
            {
                SetPasswordUrl = _mailUrlBuilder.GetSetPasswordUrl(secret),
                Subject = subject,
                SetPasswordType = passwordSetMailTemplateType
            };

            var htmlContent = _viewRenderer.RenderViewToString(mailTemplateViewModel.TemplateName, mailTemplateViewModel);
            var fromEmail = _globalAppSettings.GetSnapshot().GetFromMailAddress();

            var mail = CreateMail(fromEmail, [recipient], mailTemplateViewModel.Subject, htmlContent);

            await SendActivationMailWithErrorHandlingAsync(userId, mail, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// On success the user's stored mail error is cleared by passing null; on failure the error
        /// is logged and the mail subject is stored as that user's error. The exception is not
        /// rethrown, so callers cannot tell whether sending worked.
        /// </summary>
        private async Task SendActivationMailWithErrorHandlingAsync(int? userId, Mail mail, CancellationToken cancellationToken)
        {
            try
            {
                await _mailSender.SendAsync(mail, true, cancellationToken).ConfigureAwait(false);

                if (userId != null)
                {
                    await _userService.SetMailErrorAsync(userId.Value, null, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error sending activation mail");

                if (userId != null)
                {
                    await _userService.SetMailErrorAsync(userId.Value, mail.Subject, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Writes the send time into the last-sent field that matches the report type; these fields
        /// are what the ShouldSend checks read on later runs.
        /// </summary>
        private void SetMailReportSettingLastSavedDate(EmailReportState reportState, MailReportType reportType, DateTime currentDate)
        {
            switch (reportType)
            {
                case MailReportType.Weekly:
                    reportState.WeeklyLastSent = currentDate;
                    break;
                case MailReportType.Monthly:
                    reportState.MonthlyLastSent = currentDate;
                    break;
                case MailReportType.Annual:
                    reportState.YearlyLastSent = currentDate;
                    break;
            }
        }
    }
}
