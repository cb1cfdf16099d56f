/*
 * Holds the loaded inputs for one categories report: category times per user and hour group, the
 * translation, and the timeline filter that scoped those times.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

public record CategoriesRequestSourceData(
    UserHourGroupTime<int>[] Times,
    ITranslation Translation,
    Func<Timeline, bool> TimelineFilter);
