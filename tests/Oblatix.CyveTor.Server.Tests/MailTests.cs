using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using netDumbster.smtp;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.StartupServices;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Users;
using Xunit;
using static Oblatix.CyveTor.Server.Tests.TimelinesTests;

namespace Oblatix.CyveTor.Server.Tests;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own server, administrator and
/// SMTP listener.
/// </summary>
public sealed class MailTests : IAsyncLifetime
{
    /// <summary>
    /// A random port keeps this listener from clashing with other listeners in the same test run.
    /// </summary>
    private readonly SimpleSmtpServer _smtp = Configuration.Configure().WithRandomPort().Build();
    private RunningServer _server = null!;
    private HttpClient _admin = null!;

    public async Task InitializeAsync()
    {
        _server = await RunningServer.StartAsync();
        _admin = await _server.AddAdministratorAsync();
    }

    public async Task DisposeAsync()
    {
        _smtp.Dispose();
        await _server.DisposeAsync();
    }

    private Task<HttpResponseMessage> PostAsync(string path, params (string Name, string Value)[] form) =>
        _admin.PostAsync("ui-api/" + path, new FormUrlEncodedContent(form.Select(f => KeyValuePair.Create(f.Name, f.Value))));

    /// <summary>
    /// The port can be overridden so that a test can point the account at a port where sending
    /// fails.
    /// </summary>
    private async Task SaveAccountAsync(int? port = null) => (await PostAsync("mailingSettings/postMailingSettings", ("fromMail", "Reports"),
        ("fromMailAddress", "server@example.com"), ("predefinedSmtpProviderId", "1"), ("port", (port ?? _smtp.Configuration.Port).ToString()),
        ("hostName", "127.0.0.1"), ("sslEnabled", "false"), ("authEnabled", "false"), ("passwordChanged", "false"))).EnsureSuccessStatusCode();

    /// <summary>
    /// Reads the raw mails as UTF-8 and parses them with MimeKit.
    /// </summary>
    private MimeMessage[] Received() =>
        _smtp.ReceivedEmail.Select(m => MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(m.Data)))).ToArray();

    private Task<HttpResponseMessage> SaveRuleAsync(string recipients, string type = "isWeeklySelected") => PostAsync("emailReportsSettings/saveMailReport",
        ("recipients", recipients), (type, "true"), ("subjectTemplate", "Report for [range]"), ("startTime", "00:00"));

    [Fact]
    public async Task SmtpAccountIsSavedReadAndRemovedAndACustomOneWithoutHostIsRefused()
    {
        var providers = await ReadAsync(await _admin.GetAsync("ui-api/mailingSettings/getPredefinedSmtpProviders"));
        Assert.Contains(providers.AsArray(), p => p!["id"]!.GetValue<int>() == PredefinedSmtpProviderDic.Custom);

        // Without a host name, the account is refused.
        Assert.False((await PostAsync("mailingSettings/postMailingSettings", ("predefinedSmtpProviderId", "1"), ("port", "25"))).IsSuccessStatusCode);
        await SaveAccountAsync();
        var saved = await ReadAsync(await _admin.GetAsync("ui-api/mailingSettings/getMailingSettings"));
        Assert.Equal(("127.0.0.1", _smtp.Configuration.Port, "Reports"),
            (saved["hostName"]!.GetValue<string>(), saved["port"]!.GetValue<int>(), saved["fromMail"]!.GetValue<string>()));

        (await PostAsync("mailingSettings/removeEmailAccount")).EnsureSuccessStatusCode();
        Assert.False((await ReadAsync(await _admin.GetAsync("ui-api/mailingSettings/getMailingSettings")))["isSet"]!.GetValue<bool>());
    }

    [Fact]
    public async Task TestMailReachesTheRecipientOverTheSavedAccount()
    {
        await SaveAccountAsync();

        (await PostAsync("mailingSettings/sendTestMail", ("recipients", "ann@example.com"))).EnsureSuccessStatusCode();

        var mail = Assert.Single(Received());
        Assert.Equal(("CyveTor test email", "server@example.com", "ann@example.com"),
            (mail.Subject, mail.From.Mailboxes.Single().Address, mail.To.Mailboxes.Single().Address));
        Assert.Contains("http://localhost:8080", mail.HtmlBody);
    }

    [Fact]
    public async Task RecipientsEnteredWithCrLfAndATrailingEmptyLineGetTheMail()
    {
        await SaveAccountAsync();

        (await PostAsync("mailingSettings/sendDemoMail", ("email", "bob@example.com\r\n"))).EnsureSuccessStatusCode();
        (await PostAsync("mailingSettings/sendTestMail", ("recipients", "ann@example.com\r\ncarl@example.com\r\n"))).EnsureSuccessStatusCode();

        // The trailing CRLF produces no empty recipient: exactly three addresses receive mail.
        // They are sorted because the two mails need not arrive in order.
        Assert.Equal(["ann@example.com", "bob@example.com", "carl@example.com"], Received().SelectMany(m => m.To.Mailboxes).Select(m => m.Address).Order());
    }

    [Fact]
    public async Task AccountMailsCarryTheSetPasswordLinkAndAFailedOneIsNotedOnTheUser()
    {
        var users = _server.App.Services.GetRequiredService<IUserDatabase>();
        var mailer = _server.App.Services.GetRequiredService<Mailer>();
        var bob = await _server.App.Services.GetRequiredService<IUserService>().CreateUserAsync(new CyveTorUser("bob@example.com", lockSecret: "l"), default);

        // Nothing answers on port 1, so the activation mail fails and its subject is stored as the
        // user's MailError.
        await SaveAccountAsync(1);
        await mailer.SendActivationMailAsync(bob.UserId, "bob@example.com", "s3cret", default);
        Assert.Equal("CyveTor Server - Complete user registration", (await users.GetUserAsync(bob.UserId))!.MailError);

        await SaveAccountAsync();
        await mailer.SendPasswordResetMailForLockedUserAsync(bob.UserId, "bob@example.com", "s3cret", default);
        await mailer.SendPasswordResetMailForForgottenPasswordAsync("bob@example.com", "other", default);

        // A later successful mail to the user clears MailError.
        Assert.Null((await users.GetUserAsync(bob.UserId))!.MailError);
        Assert.Equal(["CyveTor Server - Password reset", "CyveTor Server - Password reset"], Received().Select(m => m.Subject));
        Assert.Contains(Received(), m => m.HtmlBody.Contains("/public/setPassword?secret=s3cret"));
    }

    [Fact]
    public async Task ReportRuleIsSavedReadAndDeletedAndOneWithoutRecipientOrTypeIsRefused()
    {
        // Splitting " , " leaves only blank entries, so there is no recipient and the rule is
        // refused.
        Assert.False((await SaveRuleAsync(" , ")).IsSuccessStatusCode);
        // "none" sets no report type, so the rule is refused.
        Assert.False((await SaveRuleAsync("ann@example.com", "none")).IsSuccessStatusCode);
        (await SaveRuleAsync("ann@example.com, bob@example.com")).EnsureSuccessStatusCode();

        var rule = Assert.Single((await ReadAsync(await _admin.GetAsync("ui-api/emailReportsSettings/getMailingSettings")))["reports"]!.AsArray())!;
        var id = rule["id"]!.GetValue<string>();
        var read = await ReadAsync(await _admin.GetAsync("ui-api/emailReportsSettings/getMailReport?mailReportId=" + id));
        // The recipients are read back joined by a comma without the space that was entered.
        Assert.Equal(("ann@example.com,bob@example.com", true, "CyveTor report for [range]"),
            (read["recipients"]!.GetValue<string>(), read["isWeeklySelected"]!.GetValue<bool>(), read["subjectTemplate"]!.GetValue<string>()));

        (await PostAsync("emailReportsSettings/deleteMailReport", ("mailReportId", id))).EnsureSuccessStatusCode();
        Assert.Empty((await ReadAsync(await _admin.GetAsync("ui-api/emailReportsSettings/getMailingSettings")))["reports"]!.AsArray());
    }

    [Fact]
    public async Task DemoMailNeedsTheRightToEditSettings()
    {
        await using var server = await RunningServer.StartAsync();
        await server.AddUserAsync("ann@example.com");
        // The account is set directly so that the refusal below can only come from the missing
        // right.
        using (var updater = await server.App.Services.GetRequiredService<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(default))
        {
            updater.SetEmailHostName("127.0.0.1");
            updater.SetEmailPort(_smtp.Configuration.Port);
            updater.SetEmailFromAddress("server@example.com");
            await updater.CommitAsync(default);
        }

        var response = await server.SignIn("ann@example.com", "user-pw").PostAsync("ui-api/mailingSettings/sendDemoMail",
            new FormUrlEncodedContent([KeyValuePair.Create("email", "eve@example.com")]));

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        // This server sends through the class's listener, so an empty inbox shows that nothing
        // went out.
        Assert.Empty(Received());
    }

    /// <summary>
    /// One activity in Visual Studio Code from 08:00 to 10:30, that is 2.5 h.
    /// </summary>
    private static object Day(string key, DateOnly date)
    {
        var day = date.ToString("yyyy-MM-dd");
        return new
        {
            timelineKey = key, currentUpdateKey = (string?)null, newUpdateKey = "k1", updateData = "k1", clientEnvironment = new { deviceName = "Laptop" },
            groups = new object[] { new { id = "g1", displayName = "Visual Studio Code", displayKey = "code;Visual Studio Code", groupType = 1 } },
            activities = new object[] { new { groupId = "g1", displayName = "Program.cs", startTime = day + "T08:00:00", endTime = day + "T10:30:00" } },
        };
    }

    [Fact]
    public async Task ReportMailOnDemandCarriesTheUploadedWorkAndTheDemoMailGoesOut()
    {
        await SaveAccountAsync();
        var (id, key) = await GetTimelineAsync(_admin);
        (await _admin.PostAsJsonAsync($"api/timelines/{id}/activityUpdates", Day(key, DateOnly.FromDateTime(DateTime.Today)))).EnsureSuccessStatusCode();
        var tags = await _server.App.Services.GetRequiredService<ServerTagTimelineService>().EnsureServerTagTimelineCreatedForUserAsync(new() { UserId = 1 });
        // The tag covers 08:00 to 09:00, giving the 1:00 for Work below.
        await _server.App.Services.GetRequiredService<TagService>().SaveAsync(tags, [new TagActivityToSave(null, "Work, ClientA", null,
            new ActivityTimeInterval(DateTime.Today.AddHours(8), DateTime.Today.AddHours(9)))], TagMode.Add, null, default);
        (await SaveRuleAsync("ann@example.com", "isAnnualSelected")).EnsureSuccessStatusCode();
        var rule = (await ReadAsync(await _admin.GetAsync("ui-api/emailReportsSettings/getMailingSettings")))["reports"]![0]!["id"]!.GetValue<string>();

        (await PostAsync("emailReportsSettings/sendMailReport", ("mailReportId", rule))).EnsureSuccessStatusCode();
        (await PostAsync("mailingSettings/sendDemoMail", ("email", "bob@example.com"))).EnsureSuccessStatusCode();

        // Ordered by recipient, so Ann's report comes before Bob's demo mail.
        var mails = Received().OrderBy(m => m.To.ToString()).ToArray();
        // For the annual rule, [range] becomes the year. The demo mail covers the previous month,
        // for example "March 2025".
        Assert.Equal(["Report for " + DateTime.Today.Year, "CyveTor report for " + DateTime.Today.AddMonths(-1).ToString("MMMM yyyy", CultureInfo.GetCultureInfo("en"))],
            mails.Select(m => m.Subject));
        Assert.Contains("<td>Visual Studio Code</td><td>2.5 h</td><td>100 %</td>", mails[0].HtmlBody);
        Assert.Contains("<td>Work</td><td>1:00</td><td>100 %</td>", mails[0].HtmlBody);
        // 2:30 is the total of the 08:00 to 10:30 activity.
        Assert.Contains("2:30", mails[0].HtmlBody);
    }

    private async Task SaveRulesAsync(params (EmailReport Report, EmailReportState State)[] rules)
    {
        using var updater = await _server.App.Services.GetRequiredService<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(default);
        updater.SetEmailReportingReports(rules.Select(r => r.Report).ToArray());
        updater.SetEmailReportingStateReports(rules.Select(r => r.State).ToArray());
        await updater.CommitAsync(default);
    }

    [Fact]
    public async Task ScheduledRunSendsADueWeeklyReportOfLastWeekOnceAndStampsIt()
    {
        await SaveAccountAsync();
        var (id, key) = await GetTimelineAsync(_admin);
        (await _admin.PostAsJsonAsync($"api/timelines/{id}/activityUpdates", Day(key, DateOnly.FromDateTime(DateTime.Today).WeekStart(DayOfWeek.Monday).AddDays(-6))))
            .EnsureSuccessStatusCode();
        (await SaveRuleAsync("ann@example.com")).EnsureSuccessStatusCode();
        var run = _server.App.Services.GetServices<IStartupService>().OfType<MailerStartupService>().Single();

        await run.SendMailsAsync(default);
        // The second run finds WeeklyLastSent stamped with today and sends nothing.
        await run.SendMailsAsync(default);

        var mail = Assert.Single(Received());
        Assert.StartsWith("Report for ", mail.Subject);
        Assert.Contains("<td>Visual Studio Code</td><td>2.5 h</td>", mail.HtmlBody);
        var state = Assert.Single(_server.App.Services.GetRequiredService<GlobalAppSettings>().GetSnapshot().GetEmailReportingStateReports());
        Assert.Equal(DateTime.Today, state.WeeklyLastSent?.Date);
    }

    [Fact]
    public async Task ScheduledRunSendsOnlyTypesLastSentInAnEarlierPeriodAndOnlyAfterTheirTimeOfDay()
    {
        await SaveAccountAsync();
        var now = DateTime.Now;
        // Rule a was last sent this week and this year, but last month, so only its monthly report
        // is due. Rule b's time of day, 23:59:59, has not been reached, so b stays unsent.
        await SaveRulesAsync(
            (new EmailReport { Id = "a", Subject = "[range]", Recipients = ["ann@example.com"], IsWeeklySelected = true, IsMonthlySelected = true, IsYearlySelected = true },
                new EmailReportState { Id = "a", WeeklyLastSent = now, MonthlyLastSent = now.AddMonths(-1), YearlyLastSent = now }),
            (new EmailReport { Id = "b", Subject = "late", Recipients = ["bob@example.com"], IsWeeklySelected = true, TimeOfDay = new TimeSpan(23, 59, 59) },
                new EmailReportState { Id = "b" }));

        await _server.App.Services.GetRequiredService<Mailer>().SendMailsAsync(default);

        // The monthly [range] is the previous month's name and year.
        Assert.Equal(now.AddMonths(-1).ToString("MMMM yyyy", CultureInfo.GetCultureInfo("en")), Assert.Single(Received()).Subject);
        var states = _server.App.Services.GetRequiredService<GlobalAppSettings>().GetSnapshot().GetEmailReportingStateReports();
        Assert.Null(states.Single(s => s.Id == "b").WeeklyLastSent);
        Assert.Equal(now.Date, states.Single(s => s.Id == "a").MonthlyLastSent?.Date);
    }

    [Fact]
    public void MailPeriodIsTheLastFinishedPeriodOrWhenForcedTheCurrentOneAgainstTheOneBefore()
    {
        // 13 December 2026 is a Sunday, so its Monday-based week, 7 to 13 December, is not over
        // yet.
        var sunday = new DateTime(2026, 12, 13, 15, 0, 0);
        var week = new MailPeriod(MailReportType.Weekly, sunday, DayOfWeek.Monday, false);
        var forced = new MailPeriod(MailReportType.Weekly, sunday, DayOfWeek.Monday, true);
        var month = new MailPeriod(MailReportType.Monthly, new DateTime(2027, 1, 15), DayOfWeek.Monday, false);

        // The last finished week is 30 November to 6 December, and the one before it starts on 23
        // November.
        Assert.Equal((new DateTime(2026, 11, 30), new DateTime(2026, 12, 6), new DateTime(2026, 11, 23)), (week.Current.Item1, week.Current.Item2, week.Previous.Item1));
        // When forced, the current week up to that Sunday is used, compared against the week
        // starting 30 November.
        Assert.Equal((new DateTime(2026, 12, 7), sunday.Date, new DateTime(2026, 11, 30)), (forced.Current.Item1, forced.Current.Item2, forced.Previous.Item1));
        // On 15 January 2027 the last finished month is December 2026, and the month before it
        // ends on 30 November.
        Assert.Equal((new DateTime(2026, 12, 1), new DateTime(2026, 12, 31), new DateTime(2026, 11, 30)), (month.Current.Item1, month.Current.Item2, month.Previous.Item2));
    }
}
