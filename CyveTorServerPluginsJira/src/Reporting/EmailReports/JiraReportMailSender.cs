/*
 * Emails the Jira sync report to the configured addresses and marks the reports it covered as
 * sent. It returns at once when there are no recipients. Otherwise it flattens the items of all
 * new sync reports, builds the view model and an optional XLSX attachment, renders the HTML body
 * and sends one mail to all recipients. The reports are saved with a shared send time only after
 * the send succeeds. The temporary file is deleted whether or not sending works.
 */
using System.Net.Mail;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using CyveTor.Server.Plugins.Jira.Reporting.Database;
using CyveTor.Server.Plugins.Jira.Settings;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.Jira.Reporting.EmailReports;

public class JiraReportMailSender(
    SyncReportService syncReportService,
    TranslationCache translationCache,
    IMailSender mailSender,
    RazorViewToStringRenderer razorViewToStringRenderer,
    GlobalAppSettings appSettings,
    ILogger<JiraReportMailSender> logger,
    JiraSyncReportDatabase syncReportDatabase,
    JiraReportFileGenerator jiraReportFileGenerator)
{
    public async Task SendMailAsync(CancellationToken cancellationToken = default)
    {
        var settings = appSettings.GetSnapshot();
        var emailSettings = settings.GetJiraEmailSettings();
        // This matches null settings, a null Emails list and an empty list alike.
        if (emailSettings is not { Emails.Count: > 0 })
        {
            return;
        }
        var newSyncReports = await syncReportService.GetNewSyncReports(cancellationToken).ConfigureAwait(false);
        var translation = await translationCache.GetTranslationAsync(withInvoiceTranslation: false, cancellationToken).ConfigureAwait(false);
        // An address that cannot be parsed makes MailAddress throw here, before any file is
        // created or mail sent.
        var mailAddresses = emailSettings.Emails.Select(x => new System.Net.Mail.MailAddress(x)).ToArray();
        var from = settings.GetFromMailAddressFromSettings();
        // Null reports or null item arrays become an empty array, so the mail still goes out with
        // the "no issues" text and no attachment.
        var syncReportItems = newSyncReports?.SelectMany(x => x.SyncReportItems ?? Array.Empty<JiraSyncReportItem>()).ToArray() ?? Array.Empty<JiraSyncReportItem>();
        var emailViewModel = EmailReportMailTemplateViewModelExtensions.Create(syncReportItems, translation);

        var fileName = await jiraReportFileGenerator.CreateTempReportFile(syncReportItems, translation, cancellationToken).ConfigureAwait(false);
        var attachment = fileName is null ? null : new Oblatix.CyveTor.Server.Mailing.Attachment()
        {
            FileName = fileName,
            ContentType = "application/octet-stream",
            Name = "JiraSyncReport" + Path.GetExtension(fileName)
        };
        var mail = new Mail();
        if (attachment != null)
        {
            mail.Attachments.Add(attachment);
        }
        var emailHtmlBody = razorViewToStringRenderer.RenderViewToString("PluginEmailSyncReportMailTemplate", emailViewModel);
        mail.To.AddRange(mailAddresses);
        mail.From = new MailAddress(from);
        mail.Subject = emailViewModel.Subject;
        mail.HtmlContent = emailHtmlBody;
        try
        {
            await mailSender.SendAsync(mail, logAllToInfo: false, cancellationToken).ConfigureAwait(false);
            var sentUtcTime = Clock.DateTimeUtcNow();
            if (newSyncReports != null)
            {
                foreach (var syncReport in newSyncReports)
                {
                    // Each report is saved as a copy with SentUtcTime set, and every report in
                    // this run gets the same timestamp.
                    await syncReportDatabase.SaveAsync(syncReport with { SentUtcTime = sentUtcTime }, cancellationToken).ConfigureAwait(false);
                }
            }
        }
        catch (MailSendException ex)
        {
            // Only MailSendException is caught, and then the reports are not saved as sent. Other
            // exceptions propagate after the finally block runs.
            logger.LogError(ex, $"Only some Jira email reports sent{ex.SuccessfullySentTo}/{mailAddresses.Length}.");
        }
        finally
        {
            if (fileName != null)
            {
                // The attachment file is deleted after a send, a caught failure or an uncaught
                // one.
                File.Delete(fileName);
            }
        }
    }
}
