using ClosedXML.Excel;
using CyveTor.Server.Plugins.Jira;
using CyveTor.Server.Plugins.Jira.DataAccess.Models;
using CyveTor.Server.Plugins.Jira.Reporting.Database;
using CyveTor.Server.Plugins.Jira.Reporting.EmailReports;
using CyveTor.Server.Plugins.Jira.Settings;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using netDumbster.smtp;
using Oblatix.CyveTor.Server.Plugins.Scheduler;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.DataExport.File;
using Oblatix.CyveTor.Shared.Plugins;
using Oblatix.CyveTor.Shared.Time;
using Xunit;

namespace Oblatix.CyveTor.Server.Tests;

public class JiraReportMailTests
{
    [Fact]
    public async Task UnsentSyncReportsAreMailedWithTheXlsxThenNotAgain()
    {
        using var smtp = SimpleSmtpServer.Start();
        await using var server = await RunningServer.StartAsync();
        var scheduler = server.App.Services.GetRequiredService<PluginSchedulerRegistry>().Schedulers[JiraPlugin.Id].Single();
        // Stopped so nothing is mailed before the mail account and the report are saved; RunAsync
        // starts it again for each run.
        scheduler.Stop();
        using (var updater = await server.App.Services.GetRequiredService<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync())
        {
            updater.SetEmailHostName("127.0.0.1");
            updater.SetEmailPort(smtp.Configuration.Port);
            updater.SetEmailFromAddress("cyvetor@example.com");
            updater.Update(JiraSettingsExtensions.EmailSettingsKey, new JiraEmailSettings(["admin@example.com"]));
            await updater.CommitAsync();
        }

        var database = server.App.Services.GetRequiredService<IPluginServiceProvider>().GetServiceProvider(JiraPlugin.Id)!.GetRequiredService<JiraSyncReportDatabase>();
        var user = new CyveTorUser(1, "anna@example.com");
        // Two entries and one error message, so the mail reports 2 tags and 1 error.
        await database.SaveAsync(new JiraSyncReport(0, [
            new(new JiraUser("a1", "Anna"), user, "CT-1", new DateOnly(2025, 3, 10), null, new TimeSpanMinutes(90), null, new DateTime(2025, 3, 11, 1, 0, 0)),
            new(new JiraUser("a1", "Anna"), user, "CT-2", new DateOnly(2025, 3, 10), new TimeSpanMinutes(30), null, "Not found", new DateTime(2025, 3, 11, 1, 0, 0)),
        ], null), default);

        var first = await RunAsync(scheduler, smtp);
        Assert.Equal("CyveTor Jira sync report", first.Subject);
        Assert.Contains("Number of tags: 2", first.HtmlBody);
        Assert.Contains("Number of errors: 1", first.HtmlBody);
        var attachment = (MimePart)first.Attachments.Single();
        Assert.Equal("JiraSyncReport.xlsx", attachment.FileName);
        using var xlsx = new MemoryStream();
        await attachment.Content!.DecodeToAsync(xlsx);
        using var book = new XLWorkbook(xlsx);
        Assert.Equal(["Issue key", "CT-1", "CT-2"], book.Worksheet(1).Column(4).CellsUsed().Select(c => c.GetString()));
        // Row 1 holds the headers. CT-1 carries its 90 minutes in the sixth argument and shows it
        // in column 6, while CT-2 carries 30 in the fifth and shows it in column 5.
        Assert.Equal(("90", "30"), (book.Worksheet(1).Cell(2, 6).GetString(), book.Worksheet(1).Cell(3, 5).GetString()));
        // The send stamps SentUtcTime, which keeps the second run from picking this report up
        // again.
        Assert.NotNull((await database.GetAllAsync(default)).Single().SentUtcTime);

        // The second run still sends a mail, but it has no attachment and says nothing was synced.
        var second = await RunAsync(scheduler, smtp);
        Assert.Empty(second.Attachments);
        Assert.Contains("No issues were synced.", second.HtmlBody);
    }

    [Fact]
    public async Task DatesAreExportedAsDateCellsInTheExportFormat()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "e.xlsx");
        using (var exporter = await new FileDataExportService().OpenAsync(path, ExportType.XLSX, new ExportSettings("dd.MM.yyyy"), default))
        {
            // With includeHeaders set, the first row is the header row and is expected in bold.
            await exporter.WriteAllLinesAsync([["At", "Day", "Minutes"], [new DateTime(2025, 3, 11, 1, 2, 3), new DateOnly(2025, 3, 10), 90]], includeHeaders: true, default);
            await exporter.CloseAsync(default);
        }

        using var book = new XLWorkbook(path);
        var row = book.Worksheet(1).Row(2);
        Assert.True(book.Worksheet(1).Row(1).Style.Font.Bold);
        // A DateTime gets the export's date format followed by " hh:mm:ss". A DateOnly gets the
        // date format alone.
        Assert.Equal((new DateTime(2025, 3, 11, 1, 2, 3), "dd.MM.yyyy hh:mm:ss"), (row.Cell(1).GetDateTime(), row.Cell(1).Style.NumberFormat.Format));
        Assert.Equal((new DateTime(2025, 3, 10), "dd.MM.yyyy"), (row.Cell(2).GetDateTime(), row.Cell(2).Style.NumberFormat.Format));
        Assert.Equal(90, row.Cell(3).GetDouble());
    }

    /// <summary>
    /// Starts the stopped scheduler, whose first run is at once, and reads the one mail it sends.
    /// </summary>
    private static async Task<MimeMessage> RunAsync(IPluginScheduler scheduler, SimpleSmtpServer smtp)
    {
        scheduler.Start();
        // Polls up to 100 times at 100 ms, about 10 seconds. If no mail arrives, Assert.Single
        // below fails.
        for (var i = 0; i < 100 && smtp.ReceivedEmailCount == 0; i++)
        {
            await Task.Delay(100);
        }

        scheduler.Stop();
        var mail = Assert.Single(smtp.ReceivedEmail);
        // Cleared so that the next call's Assert.Single sees only the mail from its own run.
        smtp.ClearReceivedEmail();
        return MimeMessage.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(mail.Data)));
    }
}
