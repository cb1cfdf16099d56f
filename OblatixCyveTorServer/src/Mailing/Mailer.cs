/*
 * Sends scheduled analytics report mails (annual, monthly and weekly), plus on-demand report, test
 * and password-setting mails. SendMailsAsync runs one pass per tenant when multitenancy is on, and
 * a single pass otherwise. Each pass checks that sending is possible and reads the overall active
 * time range. It then works out which report types are due for each configured report, renders
 * them and sends those whose configured time of day has passed. Finally it writes the updated
 * last-sent timestamps back to the settings, where the EmailReportState objects drive the next
 * decision. The other public methods render one template and pass the mail straight to the mail
 * sender.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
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
    /// <summary>
    /// Keeps no mutable state of its own. Every method reads a fresh snapshot of the global app
    /// settings, so in multitenant runs it sees the settings of whichever user context scope is
    /// active.
    /// </summary>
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
            _lastActiveTimeReport = lastActiveTimeReport;
            _analyticsService = analyticsService;
            _mailTemplateViewModelBuilder = mailTemplateViewModelBuilder;
            _viewRenderer = viewRenderer;
            _rangeServiceProvider = rangeServiceProvider;
            _mailUrlBuilder = mailUrlBuilder;
            _userService = userService;
            _mailSender = mailSender;
            _globalAppSettings = globalAppSettings;
            _userDatabase = userDatabase;
            _multitenancySettings = multitenancySettings;
            _logger = logger;
            _tenantAccessor = tenantAccessor;
            _userContextFactory = userContextFactory;
            _userContextScopeFactory = userContextScopeFactory;
            _translationCache = translationCache;
        }

        /// <summary>
        /// Queries last-active times with no grouping and returns the earliest first-active date
        /// and the latest last-active date across all rows. It returns null when there are no rows,
        /// or when no row has a first or last time. The ShouldSend methods treat null as having
        /// data, so a missing range never blocks a mail.
        /// </summary>
        private async Task<Tuple<DateOnly, DateOnly>?> GetActiveTimeRangeAsync(CancellationToken cancellationToken)
        {
            var reportGroupTypes = _analyticsService.GetActiveTimeReportGroupTypes();

            var commonQuery =
                await _analyticsService.CreateReportQueryAsync(
                    reportGroupTypes,
                    null,
                    null,
                    cancellationToken).ConfigureAwait(false);
            
            var query = _analyticsService.CreateGetLastActiveTimeQuery(
                GroupByUnit.None,
                commonQuery);
            
            var report = await _lastActiveTimeReport.GetAsync(query, cancellationToken).ConfigureAwait(false);

            if (report == null || report.Length == 0)
            {
                return null;
            }
            
            // Rows lacking one of the two values are filtered independently, so the minimum and
            // the maximum can come from different rows.
            var startTimes = report
                .Where(a => a.FirstActiveTime.HasValue)
                .Select(a => a.FirstActiveTime!.Value).ToArray();
            var endTimes = report
                .Where(a => a.LastActiveTime.HasValue)
                .Select(a => a.LastActiveTime!.Value).ToArray();

            if (!startTimes.Any() || !endTimes.Any())
            {
                return null;
            }

            // ToDateOnly drops the time of day. For example, a first time of 2022-03-15 09:00 and
            // a last time of 2024-01-10 17:00 give the pair (2022-03-15, 2024-01-10).
            return Tuple.Create(startTimes.Min().ToDateOnly(), endTimes.Max().ToDateOnly());
        }

        /// <summary>
        /// An annual mail is due when it is selected, has not been sent in the current calendar
        /// year, and activity began in the previous year or earlier. For example, with today
        /// 2024-05-02, last sent 2023-01-03 and activity starting 2023-06-01, the mail is sent; if
        /// activity started on 2024-02-01 instead, it is not, because there is no earlier year to
        /// report.
        /// </summary>
        private bool ShouldSendAnnualMail(
            EmailReportState state,
            bool mailTypeIsSelected,
            Tuple<DateOnly, DateOnly>? activeTimeRange,
            DateOnly today)
        {
            if (!mailTypeIsSelected)
            {
                return false;
            }

            var sinceLast = !state.YearlyLastSent.HasValue ||
                            state.YearlyLastSent.Value.Year < today.Year;
            var lastYear = today.Year - 1;
            // A null range means nothing is known, so it counts as having data.
            var hasData = activeTimeRange == null || activeTimeRange.Item1.Year <= lastYear;

            return hasData && sinceLast;
        }

        /// <summary>
        /// Compares month starts rather than dates. For example, with today 2024-05-20, a last send
        /// on 2024-04-30 gives 2024-04-01 &lt; 2024-05-01, so the mail is due. A last send on
        /// 2024-05-01 makes it not due until June. Data must begin before the current month.
        /// </summary>
        private bool ShouldSendMonthlyMail(
            EmailReportState state,
            bool mailTypeIsSelected,
            Tuple<DateOnly, DateOnly>? activeTimeRange,
            DateOnly today)
        {
            if (!mailTypeIsSelected)
            {
                return false;
            }

            var currentMonthStart = today.MonthStart();

            var sinceLast = !state.MonthlyLastSent.HasValue ||
                            state.MonthlyLastSent.Value.ToDateOnly().MonthStart() < currentMonthStart;
            var hasData = activeTimeRange == null || activeTimeRange.Item1 < currentMonthStart;

            return hasData && sinceLast;
        }

        private bool ShouldSendWeeklyMail(
            EmailReportState state,
            bool mailTypeIsSelected,
            Tuple<DateOnly, DateOnly>? activeTimeRange,
            DayOfWeek firstDayOfWeek,
            DateOnly today)
        {
            if (!mailTypeIsSelected)
            {
                return false;
            }

            // Due when the week containing today starts after the week containing the last send,
            // and today's year is not earlier than that send's year. For example, with Monday as
            // first day, today Wednesday 2024-05-15 has week start 2024-05-13 and a send on
            // 2024-05-08 has week start 2024-05-06, so the mail is due.
            var sinceLast = !state.WeeklyLastSent.HasValue ||
                            (today.WeekStart(firstDayOfWeek) > state.WeeklyLastSent.Value.ToDateOnly().WeekStart(firstDayOfWeek) &&
                             today.Year >= state.WeeklyLastSent.Value.Year);
            // There is data for a weekly mail when activity began in an earlier year or in an
            // earlier week than the current one.
            var hasData = activeTimeRange == null ||
                          (activeTimeRange.Item1.Year < today.Year ||
                           activeTimeRange.Item1.WeekStart(firstDayOfWeek) < today.WeekStart(firstDayOfWeek));

            return hasData && sinceLast;
        }

        /// <summary>
        /// Renders the view model's template once and wraps it in a single mail addressed to all
        /// recipients. The array always holds that one mail, and callers loop over it.
        /// </summary>
        private Mail[] GenerateMailMessages(
            MailAddress from,
            string[] recipients,
            IMailTemplateViewModel viewModel)
        {
            var content = _viewRenderer.RenderViewToString(viewModel.TemplateName, viewModel);

            return new[]
            {
                CreateMail(from, recipients, viewModel.Subject, content),
            };
        }

        /// <summary>
        /// Each recipient string is parsed by the MailAddress constructor, which throws on a
        /// malformed address, so one bad entry stops the whole mail from being built and the
        /// exception reaches the caller.
        /// </summary>
        private Mail CreateMail(MailAddress from, string[] recipients, string subject, string content)
        {
            var mail = new Mail
            {
                From = from,
            };

            recipients
                .Each(r => mail.To.Add(new MailAddress(r)));

            mail.Subject = subject;
            mail.HtmlContent = content;

            return mail;
        }

        /// <summary>
        /// Returns false when no email account is configured or no reports are configured.
        /// Otherwise it returns false only when the range service marks the given date as a
        /// work-free day, so nothing scheduled goes out on such days.
        /// </summary>
        private bool CanSend(RangeService rangeService, DateOnly now)
        {
            var snapshot = _globalAppSettings.GetSnapshot();
            var emailAccount = snapshot.GetEmail();
            
            if (emailAccount == null)
            {
                return false;
            }

            var reports = snapshot.GetEmailReportingReports();
            
            if (!reports.Any())
            {
                return false;
            }

            return !rangeService.IsWorkFreeDay(now);
        }

        /// <summary>
        /// With multitenancy, it loops over every user from the user database, builds a user
        /// context and enters its scope, so that settings, tenant accessor and range service
        /// resolve for that user. The range service is created inside the scope for that reason.
        /// Without multitenancy, one pass runs against the global settings.
        /// </summary>
        public async Task SendMailsAsync(CancellationToken cancellationToken)
        {
            if (_multitenancySettings.Enabled)
            {
                var allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken)
                    .ConfigureAwait(false);

                foreach (var user in allUsers!)
                {
                    var userContext = await _userContextFactory.CreateAsync(user, cancellationToken)
                        .ConfigureAwait(false);

                    // The scope is disposed after each user. Errors inside a tenant pass are
                    // logged by SendMailsForTenantAsync itself, so the loop goes on to the next
                    // user.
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
        /// The flow is: gate on CanSend, compute due mails, send those whose time has come, then
        /// persist last-sent dates only for mails that reached someone. Mails skipped or failed
        /// here leave their state untouched, so a later pass picks them up again.
        /// </summary>
        private async Task SendMailsForTenantAsync(RangeService rangeService, CancellationToken cancellationToken)
        {
            try
            {
                var snapshot = _globalAppSettings.GetSnapshot();
                var timeZone = snapshot.GetTimeZoneInfoOrLocal();

                // The work-free check uses today in the configured time zone, falling back to
                // local time, not the server's date.
                if (!CanSend(rangeService, timeZone.Today()))
                {
                    return;
                }

                // The states are copied to a list so that updated entries can be swapped in and
                // the whole set written back.
                var states = snapshot.GetEmailReportingStateReports().ToList();
                var activeTimeRange = await GetActiveTimeRangeAsync(cancellationToken).ConfigureAwait(false);

                var messages = await GenerateMailMessagesWithMailReportAsync(activeTimeRange, cancellationToken)
                    .ConfigureAwait(false);

                var successfulSends = new Dictionary<string, EmailReportState>();

                foreach (var m in messages)
                {
                    // Only the hours and minutes of the report's configured time are compared with
                    // now in the settings time zone. For example, a configured time of 08:30:45
                    // becomes a threshold of 08:30:00. At 08:29 the mail is skipped and retried on
                    // a later pass.
                    var time = m.Item2.TimeOfDay;
                    var now = timeZone.Now();

                    if (now.TimeOfDay < new TimeSpan(time.Hours, time.Minutes, 0))
                    {
                        continue;
                    }
                    
                    try
                    {
                        await _mailSender.SendAsync(m.Item1, false, cancellationToken).ConfigureAwait(false);
                    }
                    catch(MailSendException ex)
                    {
                        _logger.LogError(ex, $"Error sending mail for tenant '{_tenantAccessor.Tenant.UserId}'.");

                        // If at least one recipient received the mail, it counts as sent, so
                        // recipients who got it are not mailed again. When nobody got it, the
                        // state is not updated and the mail is retried on the next pass.
                        if (!ex.SuccessfullySentTo.Any())
                        {
                            continue;
                        }
                    }

                    // TryAdd keeps the first state object seen for an id. Several report types for
                    // the same report, such as Annual and Monthly, therefore stamp their dates
                    // onto one shared object.
                    successfulSends.TryAdd(m.Item3.Id, m.Item3);

                    // The timestamp is taken at send time in the settings time zone. That value is
                    // what the ShouldSend methods later compare against.
                    SetMailReportSettingLastSavedDate(
                        successfulSends[m.Item3.Id],
                        m.Item4,
                        timeZone.Now());
                }

                if (!successfulSends.Any())
                {
                    return;
                }
                
                // Drops the existing entry for each updated id and appends the updated object,
                // leaving other reports' states unchanged. SingleOrDefault throws if two stored
                // states share an id.
                states.RemoveRange(successfulSends.Values.Select(state => states.SingleOrDefault(c => c.Id == state.Id)));
                states.AddRange(successfulSends.Values);

                IGlobalAppSettingsUpdater updater;

                // A multitenant run writes to the current tenant's settings, and a single-tenant
                // run writes to the global scope.
                if (_multitenancySettings.Enabled)
                {
                    updater = await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
                        .ConfigureAwait(false);
                }
                else
                {
                    updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken)
                        .ConfigureAwait(false);
                }

                using (updater)
                {
                    updater.SetEmailReportingStateReports(states.ToArray());

                    // The commit ignores cancellation. Once mails have gone out, their last-sent
                    // dates must be saved, or the next pass would send them again.
                    await updater.CommitAsync(CancellationToken.None)
                        .ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Any failure in a tenant pass, including rendering, parsing and settings errors,
                // is logged with the tenant id and not rethrown.
                _logger.LogError(ex, $"Error sending mails for tenant '{_tenantAccessor.Tenant.UserId}'.");
            }
        }

        /// <summary>
        /// For each configured report, it finds the state with the same id, picks the due report
        /// types and builds one view model per type. It returns tuples of mail, report, state and
        /// type so that the caller can gate by the report's time of day and update the matching
        /// state. The translation is fetched once and shared by all mails.
        /// </summary>
        private async Task<Tuple<Mail, EmailReport, EmailReportState, MailReportType>[]>
            GenerateMailMessagesWithMailReportAsync(
                Tuple<DateOnly, DateOnly>? activeTimeRange,
                CancellationToken cancellationToken)
        {
            var messages = new List<Tuple<Mail, EmailReport, EmailReportState, MailReportType>>();
            
            var snapshot = _globalAppSettings.GetSnapshot();
            var firstDayOfWeek = snapshot.GetGeneralFirstDayOfWeek();
            var emailReports = snapshot.GetEmailReportingReports();
            var emailReportingStateReports = snapshot.GetEmailReportingStateReports();
            var fromEmail = snapshot.GetFromMailAddress();
            var timeZone = snapshot.GetTimeZoneInfoOrLocal();

            var translation = await _translationCache.GetTranslationAsync(withInvoiceTranslation: false, cancellationToken).ConfigureAwait(false);
            foreach (var emailReport in emailReports)
            {
                // SingleOrDefault yields null when no state has this id, and throws when several
                // do.
                var emailStateWithSameId =
                    emailReportingStateReports.SingleOrDefault(
                        c => c.Id == emailReport.Id);

                var reportTypes =
                    GetReportTypes(emailStateWithSameId, emailReport, activeTimeRange, firstDayOfWeek, timeZone.Today());
                foreach (var reportType in reportTypes)
                {
                    // Scheduled mails use now in the settings time zone and pass false for
                    // forceCurrentPeriod. A team id of 0 is passed as null.
                    var viewModel = await _mailTemplateViewModelBuilder.BuildAsync(
                            timeZone.Now(),
                            reportType,
                            emailReport.TeamId == 0 ? null : emailReport.TeamId,
                            false,
                            emailReport.Subject,
                            translation,
                            cancellationToken)
                        .ConfigureAwait(false);
                    var buildMailMessages = GenerateMailMessages(fromEmail, emailReport.Recipients, viewModel)
                        .Select(a => Tuple.Create(a, emailReport, emailStateWithSameId, reportType));
                    
                    messages.AddRange(buildMailMessages);
                }
            }

            return messages.ToArray();
        }

        /// <summary>
        /// Evaluates annual, then monthly, then weekly, and one report can get several types in one
        /// pass. For example, on Monday 2024-01-01, with Monday as first day, last sends in
        /// December 2023 and data from 2022, all three types are due.
        /// </summary>
        private MailReportType[] GetReportTypes(
            EmailReportState stateReport,
            EmailReport emailReport,
            Tuple<DateOnly, DateOnly>? activeTimeRange,
            DayOfWeek firstDayOfWeek,
            DateOnly today)
        {
            var list = new List<MailReportType>();
            
            var shouldSendAnnualMail =
                ShouldSendAnnualMail(
                    stateReport,
                    emailReport.IsYearlySelected,
                    activeTimeRange,
                    today);

            if (shouldSendAnnualMail)
            {
                list.Add(MailReportType.Annual);
            }

            var shouldSendMonthlyMail =
                ShouldSendMonthlyMail(
                    stateReport,
                    emailReport.IsMonthlySelected,
                    activeTimeRange,
                    today);

            if (shouldSendMonthlyMail)
            {
                list.Add(MailReportType.Monthly);
            }

            var shouldSendWeeklyMail =
                ShouldSendWeeklyMail(
                    stateReport,
                    emailReport.IsWeeklySelected,
                    activeTimeRange,
                    firstDayOfWeek,
                    today);

            if (shouldSendWeeklyMail)
            {
                list.Add(MailReportType.Weekly);
            }

            return list.ToArray();
        }

        /// <summary>
        /// Sends the requested report types on demand without checking or updating any last-sent
        /// state. Send errors propagate to the caller, and it passes true to SendAsync where the
        /// scheduled path passes false.
        /// </summary>
        public async Task SendMailAsync(
            DateTime currentDate,
            string recipients,
            int? teamId,
            bool forceCurrentPeriod,
            string subjectTemplate,
            CancellationToken cancellationToken,
            params MailReportType[] reportTypes)
        {
            var snapshot = _globalAppSettings.GetSnapshot();
            var fromEmail = snapshot.GetFromMailAddress();
            var translation = await _translationCache.GetTranslationAsync(withInvoiceTranslation: false, cancellationToken).ConfigureAwait(false);
            foreach (var reportType in reportTypes)
            {
                var viewModel = await _mailTemplateViewModelBuilder.BuildAsync(
                        currentDate,
                        reportType,
                        teamId,
                        forceCurrentPeriod,
                        subjectTemplate,
                        translation,
                        cancellationToken)
                    .ConfigureAwait(false);
                
                // Recipients are separated by newlines. The blanks around each, such as the "\r" of
                // CRLF input, and empty lines are dropped.
                var messages = GenerateMailMessages(fromEmail, recipients.Split("\n", StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries), viewModel);
                
                foreach (var m in messages)
                {
                    await _mailSender.SendAsync(m, true, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Builds the test template from the translated subject and the server url, using the same
        /// recipient splitting as SendMailAsync. Send errors propagate.
        /// </summary>
        public async Task SendTestMailAsync(string recipients, CancellationToken cancellationToken)
        {
            var translation = await _translationCache.GetTranslationAsync(withInvoiceTranslation: false, cancellationToken).ConfigureAwait(false);
            var viewModel = new MailTestTemplateViewModel
            {
                ServerUrl = _mailUrlBuilder.GetServerUrlAsync(),
                Subject = translation.Mapper.GetValueOrDefault("emailMessage.testEmailSubject"),
                Translation = translation
            };
            
            var snapshot = _globalAppSettings.GetSnapshot();

            var fromEmail = snapshot.GetFromMailAddress();
            
            var messages = GenerateMailMessages(fromEmail, recipients.Split("\n", StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries), viewModel);
            
            foreach (var m in messages)
            {
                await _mailSender.SendAsync(m, true, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sends the create-password mail whose link carries the given secret. The user id lets the
        /// outcome be recorded on that user.
        /// </summary>
        public async Task SendActivationMailAsync(
            int userId,
            string recipient,
            string lockSecret,
            CancellationToken cancellationToken)
        {
            await SendPasswordSetMailAsync(
                    userId,
                    recipient,
                    lockSecret,
                    "CyveTor Server - Complete user registration",
                    SetPasswordType.CreatePassword,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// No user id is passed, so a failed delivery is only logged and not recorded against any
        /// user.
        /// </summary>
        public async Task SendPasswordResetMailForForgottenPasswordAsync(
            string recipient,
            string passwordResetSecret,
            CancellationToken cancellationToken)
        {
            await SendPasswordSetMailAsync(
                    null,
                    recipient,
                    passwordResetSecret,
                    "CyveTor Server - Password reset",
                    SetPasswordType.ResetPassword,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Uses the same reset template and subject as the forgotten-password mail, but records the
        /// delivery result on the user.
        /// </summary>
        public async Task SendPasswordResetMailForLockedUserAsync(
            int userId,
            string recipient,
            string lockSecret,
            CancellationToken cancellationToken)
        {
            await SendPasswordSetMailAsync(
                    userId,
                    recipient,
                    lockSecret,
                    "CyveTor Server - Password reset",
                    SetPasswordType.ResetPassword,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Renders the set-password template for one recipient. Delivery goes through the
        /// error-handling sender, so none of the public password methods throw on send failure.
        /// </summary>
        private async Task SendPasswordSetMailAsync(
            int? userId,
            string recipient,
            string secret,
            string subject,
            SetPasswordType passwordSetMailTemplateType,
            CancellationToken cancellationToken)
        {
            var viewModel = new MailSetPasswordTemplateViewModel
            {
                SetPasswordUrl = _mailUrlBuilder.GetSetPasswordUrl(secret),
                Subject = subject,
                SetPasswordType = passwordSetMailTemplateType,
            };
            
            var content = _viewRenderer.RenderViewToString(viewModel.TemplateName, viewModel);

            var snapshot = _globalAppSettings.GetSnapshot();

            var fromEmail = snapshot.GetFromMailAddress();

            var mail = CreateMail(fromEmail, new[]{recipient}, viewModel.Subject, content);

            await SendActivationMailWithErrorHandlingAsync(
                    userId,
                    mail,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// On success, clears the user's stored mail error by passing null. On failure, it logs and
        /// stores the mail subject as the error. The send exception is swallowed, but one thrown by
        /// SetMailErrorAsync in the catch still propagates.
        /// </summary>
        private async Task SendActivationMailWithErrorHandlingAsync(
            int? userId,
            Mail mail,
            CancellationToken cancellationToken)
        {
            try
            {
                await _mailSender.SendAsync(mail, true, cancellationToken).ConfigureAwait(false);

                if (userId.HasValue)
                {
                    await _userService
                        .SetMailErrorAsync(userId.Value, null, cancellationToken)
                        .ConfigureAwait(false);
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Error sending activation mail");

                if (userId.HasValue)
                {
                    await _userService
                        .SetMailErrorAsync(userId.Value, mail.Subject, cancellationToken)
                        .ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Stamps the last-sent field that matches the report type. Any other type leaves the state
        /// unchanged.
        /// </summary>
        private void SetMailReportSettingLastSavedDate(
            EmailReportState state,
            MailReportType reportType,
            DateTime now)
        {
            switch (reportType)
            {
                case MailReportType.Weekly:
                    state.WeeklyLastSent = now;
                    break;
                case MailReportType.Monthly:
                    state.MonthlyLastSent = now;
                    break;
                case MailReportType.Annual:
                    state.YearlyLastSent = now;
                    break;
            }
        }
    }
}
