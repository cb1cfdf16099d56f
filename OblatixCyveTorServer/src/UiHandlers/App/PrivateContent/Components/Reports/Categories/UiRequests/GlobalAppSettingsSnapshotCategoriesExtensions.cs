/*
 * Produces the category list that reports use: the snapshot's categories with their translation
 * applied, the Ignore category left out, and the rest ordered by name.
 */
using System.Diagnostics.CodeAnalysis;
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

public static class GlobalAppSettingsSnapshotCategoriesExtensions
{
	public static IEnumerable<Category> GetReportCategories(this IGlobalAppSettingsSnapshot snapshot, [AllowNull] ITranslation translation)
	{
		return snapshot
			.GetCategories(translation)
			.Where(a => a.Id != CategoryIds.Ignore)
			.OrderBy(a => a.Name);
	}
}
