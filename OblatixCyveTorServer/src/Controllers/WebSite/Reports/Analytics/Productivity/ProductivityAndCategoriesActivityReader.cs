/*
 * Builds a one-day timeline view that sorts a user's application and website activity into
 * productivity groups or report categories. The timeline key is parsed into a type and referenced
 * timeline keys. Each referenced timeline is loaded and checked for read access. The owner of the
 * first timeline supplies the assignments that map activity groups to display groups. Matched
 * activities are merged per display group, clipped to the day window and returned with the groups
 * that actually occur.
 */
using System.Runtime.CompilerServices;
using System.Security;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings.Database;
using Oblatix.CyveTor.Server.Reporting.Activities;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Productivity;

public class ProductivityAndCategoriesActivityReader(
	GlobalAppSettings appSettings,
	IUserDatabase userDatabase,
	TranslationCache translationCache,
	LocalActivityReaderWithCaching localActivityReader,
	ITimelineService timelineService,
	TimelineEnvironmentDatabase timelineEnvironmentDatabase,
	TimelineServiceHelper timelineServiceHelper,
	ProductivityAssignmentsReader assignmentsReader)
{
	public async Task<TimelineDetailsViewModel?> GetActivitiesAsync(
		string timelineKey,
		DateOnly date,
		string? cacheId,
		CancellationToken cancellationToken)
	{
		var appSettingsSnapshot = appSettings.GetSnapshot();

		var (timelineType, referencedTimelineKeys) = ProductivityAndCategoriesTimelineKeyFormatter.Parse(timelineKey);

		// Materialising the array makes every referenced timeline load and pass its access check
		// before any other work, so an unknown key or a denied timeline throws instead of
		// returning null.
		var referencedTimelines = await GetTimelinesAsync(referencedTimelineKeys, cancellationToken).ToArrayAsync(cancellationToken);

		if (!referencedTimelines.Any()) return null;

		// Only the first timeline's owner is used for the assignments; owners of the other
		// referenced timelines are not compared.
		var user = await userDatabase.GetUserAsync(referencedTimelines.First().OwnerId, cancellationToken);

		if (user is null) return null;

		var allAssignments = await assignmentsReader.GetAsync(cancellationToken).ConfigureAwait(false);

		// The resolver is given exactly one user, and Single throws unless its result holds
		// exactly one entry.
		var userAssignments = AssignmentResolver.GetEffectiveAssignmentsByUserId([user], allAssignments.All).Single()
			.Value;

		var translation = await translationCache.GetTranslationAsync(cancellationToken: cancellationToken)
			.ConfigureAwait(false);

		var groupByAssignmentGroup = timelineType switch
		{
			ProductivityAndCategoriesType.Productivity => GetProductivityGroups(translation, userAssignments),
			ProductivityAndCategoriesType.Categories => GetCategoryGroups(appSettingsSnapshot, translation,
				userAssignments),
			_ => throw new ArgumentOutOfRangeException(nameof(timelineType), timelineType, null)
		};

		// An empty map means no assignment qualifies for the chosen type, so there is nothing to
		// show.
		if (!groupByAssignmentGroup.Any()) return null;

		// The window spans one day starting at the shifted day start, so toTime is always exactly
		// 24 hours after fromTime.
		var fromTime = (DateTime)date.RealDayStartTime(appSettingsSnapshot.GetDayStartShift());
		var toTime = fromTime.AddDays(1);

		var calculatedActivityIdFactory = new CalculatedActivityIdFactory();

		// Each activity is looked up by an AssignmentGroup built from its report group type and
		// key, and unmatched ones are dropped. Group is non-null because the private reader yields
		// only grouped activities. Convert.ToInt32 needs numeric ids, which both group builders
		// produce ("1"/"2" or a category id).
		var activities = await GetActivitiesAsync(referencedTimelines, fromTime, toTime, cacheId, cancellationToken)
			.Select(a => new
			{
				Activity = a, Group = groupByAssignmentGroup.GetValueOrDefault(
					new AssignmentGroup(ReportGroupTypeExtensions.ToAssignmentGroupType(a.Group!.ReportGroupType), a.Group.Key))
			})
			.Where(a => a.Group is not null)
			.Select(a => new
			{
				GroupId = Convert.ToInt32(a.Group!.GroupId), a.Group!.DisplayName,
				Interval = Interval.Create(a.Activity.StartTime, a.Activity.EndTime)
			})
			.ToArrayAsync(cancellationToken)
			.ConfigureAwait(false);

		// All intervals of one display group, from any timeline or application, are passed
		// together to JoinIntervals, and its results become that group's intervals.
		var activitiesCombinedById = activities
			.GroupBy(a => (a.GroupId, a.DisplayName))
			.Select(a => new
			{
				a.Key.GroupId,
				a.Key.DisplayName,
				Intervals = a.Select(c => c.Interval).JoinIntervals()
			});

		// The activity keeps its unclipped times, while the view model gets times clipped to the
		// window. For example, with fromTime 06:00 an interval from 05:30 to 07:00 is shown from
		// 06:00, but its activity still starts at 05:30.
		var cutActivities = activitiesCombinedById
			.SelectMany(a => a.Intervals
				.Select(b => new { a.GroupId, a.DisplayName, Interval = b }))
			.Select(a => new TimelineDetailsActivityViewModel(
				new ActivityReportActivity
				{
					GroupId = a.GroupId,
					Name = a.DisplayName,
					StartTime = a.Interval.Start,
					EndTime = a.Interval.End,
				},
				a.Interval.Start < fromTime ? fromTime : a.Interval.Start,
				a.Interval.End > toTime ? toTime : a.Interval.End,
				false,
				null,
				null,
				calculatedActivityIdFactory: calculatedActivityIdFactory))
			.OrderBy(a => a.StartTime)
			.ToArray();

		// Many assignment groups share one view model, for example every productive application
		// maps to group "1". DistinctBy prevents a duplicate-key exception in ToDictionary.
		var groupById = groupByAssignmentGroup.Values.DistinctBy(a => a.GroupId).ToDictionary(a => a.GroupId);

		// Only groups that have at least one activity are listed, in order of their first
		// activity's start time.
		var groups = cutActivities
			.Select(a => a.GroupId!)
			.Distinct()
			.Select(a => groupById[a])
			.ToArray();

		return new TimelineDetailsViewModel(
			timelineKey,
			null,
			null,
			false,
			true,
			null,
			groups,
			cutActivities
		);
	}

	/// <summary>
	/// Yields timelines in key order. It throws InvalidOperationException for a missing key and
	/// SecurityException when read access is denied. The environment is fetched only when
	/// EnvironmentId is set and is used only to get the device name for the access check.
	/// </summary>
	public async IAsyncEnumerable<Timeline> GetTimelinesAsync(IEnumerable<string> timelineKeys,
		[EnumeratorCancellation] CancellationToken cancellationToken)
	{
		foreach (var timelineKey in timelineKeys)
		{
			var timeline =
				await timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);

			if (timeline is null) throw new InvalidOperationException($"Timeline with key {timelineKey} not found.");

			var timelineEnvironment = timeline.EnvironmentId is null
				? null
				: await timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken)
					.ConfigureAwait(false);

			var accessAllowed = await timelineServiceHelper.HasAccessToTimelineAsync(timeline.OwnerId,
				    timeline.GetDeviceDisplayName(timelineEnvironment), timeline.EnvironmentId,
				    TimelineAccessType.Read,
				    cancellationToken)
				.ConfigureAwait(false);
			if (!accessAllowed) throw new SecurityException("Not allowed.");

			yield return timeline;
		}
	}

	private async IAsyncEnumerable<ActivityReportActivity> GetActivitiesAsync(IEnumerable<Timeline> timelines,
		DateTime fromTime, DateTime toTime, string? cacheId, [EnumeratorCancellation] CancellationToken cancellationToken)
	{
		foreach (var timeline in timelines)
		{
			// Timelines are read one after another over the same window, and the cache id is
			// passed through to each read.
			var response = await localActivityReader.GetActivitiesAsync(timeline, fromTime, toTime, cacheId,
					cancellationToken);

			foreach (var r in response)
			{
				// Only activities whose group has report group type Application or WebSite are
				// passed on; all others, and those with no group, are dropped here.
				if (r.Group?.ReportGroupType is ReportGroupType.Application or ReportGroupType.WebSite)
				{
					yield return r;
				}
			}
		}
	}

	private static IReadOnlyDictionary<AssignmentGroup, TimelineDetailsGroupViewModel> GetProductivityGroups(
		ITranslation translation, IReadOnlyDictionary<AssignmentGroup, AssignmentValue> userAssignments)
	{
		// The indexer below throws if the translated list lacks an entry for an assignment's
		// productivity type.
		var productivityTypeNameById =
			ProductivityTypeNames.Get(translation).ToDictionary(d => d.ProductivityType);

		// Only Productive and Unproductive assignments become groups, with the fixed ids "1" and
		// "2" and the translated name and colour of their type.
		return userAssignments
			.Where(e => e.Value.ProductivityType is ProductivityType.Productive or ProductivityType.Unproductive)
			.Select(i => new { i.Key, Productivity = productivityTypeNameById[i.Value.ProductivityType!.Value] })
			.ToDictionary(r => r.Key, s => new TimelineDetailsGroupViewModel
			{
				GroupId = GetGroupId(s.Productivity.ProductivityType),
				DisplayName = s.Productivity.Name,
				Color = s.Productivity.Color
			});

		static string GetGroupId(ProductivityType productivityType) => productivityType switch
		{
			ProductivityType.Productive => "1",
			ProductivityType.Unproductive => "2",
			_ => throw new ArgumentOutOfRangeException(nameof(productivityType), productivityType, null)
		};
	}

	private static IReadOnlyDictionary<AssignmentGroup, TimelineDetailsGroupViewModel> GetCategoryGroups(
		IGlobalAppSettingsSnapshot appSettings, ITranslation translation,
		IReadOnlyDictionary<AssignmentGroup, AssignmentValue> userAssignments)
	{
		// Report categories are keyed by their id as a string, so the assignment's CategoryId is
		// converted the same way to find its group.
		var groupById = appSettings.GetReportCategories(translation)
			.Select(e => new TimelineDetailsGroupViewModel
			{
				GroupId = e.Id.ToString(),
				DisplayName = e.Name,
				Color = e.Color
			})
			.ToDictionary(g => g.GroupId);

		// Assignments with no category or with the Ignore category are dropped, and an assignment
		// that refers to a category absent from the settings makes the indexer throw.
		return userAssignments.Where(i =>
				i.Value.CategoryId is not null && i.Value.CategoryId != CategoryIds.Ignore)
			.ToDictionary(s => s.Key, t => groupById[t.Value.CategoryId!.Value.ToString()]);
	}
}
