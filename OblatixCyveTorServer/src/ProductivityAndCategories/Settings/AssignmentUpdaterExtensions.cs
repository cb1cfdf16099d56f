/*
 * Extension helpers that express deletion on an AssignmentUpdater as an update to
 * AssignmentValue.Empty, so DeleteAll and DeleteRange reduce to per-key Delete calls, each
 * returning the same updater for chaining.
 */
using System.Diagnostics.CodeAnalysis;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;

public static class AssignmentUpdaterExtensions
{
  public static AssignmentUpdater DeleteAll(this AssignmentUpdater updater)
  {
    return updater.DeleteRange(_ => true);
  }

  public static AssignmentUpdater DeleteRange(
    this AssignmentUpdater updater,
    Func<Assignment, bool> deleteAssignment)
  {
    foreach (Assignment assignment in updater.GetAssignments().Where(deleteAssignment))
    {
      updater.Delete(assignment.Key);
    }

    return updater;
  }

  public static AssignmentUpdater Delete(
    this AssignmentUpdater updater,
    AssignmentKey assignmentKey)
  {
    return updater.Update(assignmentKey, AssignmentValue.Empty);
  }
}
