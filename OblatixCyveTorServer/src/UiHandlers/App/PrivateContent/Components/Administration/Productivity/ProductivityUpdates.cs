/*
 * Defines the update record that the productivity handlers build. Also defines an updater
 * extension that turns each update into a manual assignment value, either a new one or one merged
 * with the stored value, and writes it back through the updater.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

public record AssignmentUpdate(AssignmentKey Key, ProductivityType? ProductivityType, int? CategoryId);

public static class AssignmentUpdaterExtensions
{
	public static void AddOrMergeWithExisting(this AssignmentUpdater assignmentUpdater, IEnumerable<AssignmentUpdate> manualUpdates)
	{
		// Current assignments are read once, before any update. ToDictionary throws if the updater
		// reports two assignments with the same key.
		var assignmentByKey = assignmentUpdater.GetAssignments().ToDictionary(a => a.Key);

		foreach(var productivityUpdate in manualUpdates)
		{
			// A key that is not stored yet gives null here, which selects CreateManual below.
			var currentAssignment = assignmentByKey.GetValueOrDefault(productivityUpdate.Key);

			var assignmentValue = currentAssignment == null
				? AssignmentValue.CreateManual(productivityUpdate.ProductivityType, productivityUpdate.CategoryId) :
				currentAssignment.Value.UpdateManual(productivityUpdate.ProductivityType, productivityUpdate.CategoryId);

			assignmentUpdater.Update(productivityUpdate.Key, assignmentValue);
		}
	}
}
