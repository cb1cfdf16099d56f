/*
 * Groups a subject and three label strings into one immutable record with value equality.
 */
namespace Oblatix.CyveTor.Server.Views;

public record PluginEmailSyncReportMailTemplateViewModel(
	string Subject,
	string SyncLabel,
	string WithErrorsLabel,
	string SeeAttachmentForDetailsLabel);
