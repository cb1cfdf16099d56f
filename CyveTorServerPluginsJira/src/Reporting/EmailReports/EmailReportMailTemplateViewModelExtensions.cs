/*
 * Builds the view model for the Jira sync report email, taking each text from the translation with
 * an English fallback when the translation or the key is missing. A batch with items yields a
 * subject, a tag count, an error count and an attachment hint. A null or empty batch yields only
 * the subject and a "no issues synced" line.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Views;

namespace CyveTor.Server.Plugins.Jira.Reporting.EmailReports;

public static class EmailReportMailTemplateViewModelExtensions
{
    public static PluginEmailSyncReportMailTemplateViewModel Create(JiraSyncReportItem[] reportItems, Translation translation)
    {
        if (!reportItems.IsNullOrEmpty())
        {
            var subject = translation?.Mapper.GetValueOrDefault("jira.mailReportSubject") ?? "CyveTor Jira sync report";
            var syncNumberOfTags = $"{translation?.Mapper.GetValueOrDefault("jira.syncNumberOfTags") ?? "Number of tags"}: {reportItems.Length}";
            // Only items with a non-null Exception count as errors; for example, 5 items with 2
            // exceptions give "Number of errors: 2".
            var noOfErrors = $"{translation?.Mapper.GetValueOrDefault("jira.noOfErrors") ?? "Number of errors"}: {reportItems.Count(x => x.Exception != null)}";
            var seeAttachment = translation?.Mapper.GetValueOrDefault("jira.seeAttachment") ?? "See attachment for details.";
            return new PluginEmailSyncReportMailTemplateViewModel(
                subject,
                syncNumberOfTags,
                noOfErrors,
                seeAttachment);
        }

        var noIssuesSubject = translation?.Mapper.GetValueOrDefault("jira.mailReportSubject") ?? "CyveTor Jira sync report";
        var noIssuesSynced = translation?.Mapper.GetValueOrDefault("jira.noIssuesSynced") ?? "No issues were synced.";
        // With no items, the template gets null for the error-count and attachment fields.
        return new PluginEmailSyncReportMailTemplateViewModel(
            noIssuesSubject,
            noIssuesSynced,
            null,
            null);
    }
}
