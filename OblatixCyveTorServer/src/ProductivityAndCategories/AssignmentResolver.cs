/*
 * Resolves, for each user, the effective assignment value per assignment group by layering three
 * sources: assignments for everyone (no assignee), for the user's primary team, and for the user
 * directly. The raw assignments are indexed once by assignee. Then each user's three layers are
 * combined in a fixed order, and a later layer's value is merged into any value already held for
 * the same group.
 */
using Oblatix.CyveTor.Shared.Profiling;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories;

public static class AssignmentResolver
{
    /// <summary>
    /// Keys the result by UserId, so ToDictionary throws if two users share an id. A user without a
    /// primary team gets no team layer. A team or user with no stored assignments yields null from
    /// GetValueOrDefault, and the merge skips that layer.
    /// </summary>
    public static IReadOnlyDictionary<int, IReadOnlyDictionary<AssignmentGroup, AssignmentValue>>
        GetEffectiveAssignmentsByUserId(IEnumerable<Oblatix.CyveTor.Shared.Users.ServerUser> users,
            IEnumerable<Assignment> assignments)
    {
        using var task = Profiler.Task("AssignmentResolver.GetEffectiveAssignmentsByUserId");

        var assignmentsByAssignee = GetAssignmentsByAssignee(assignments);

        return users.ToDictionary(
            a => a.UserId,
            a => GetEffectiveAssignments(
                assignmentsByAssignee.EveryoneAssignments,
                a.PrimaryTeamId == null
                    ? null
                    : assignmentsByAssignee.AssigneeAssignments.GetValueOrDefault(new Assignee(AssigneeType.Team,
                        a.PrimaryTeamId.Value)),
                assignmentsByAssignee.AssigneeAssignments.GetValueOrDefault(new Assignee(AssigneeType.User, a.UserId))
            )
        );
    }

    /// <summary>
    /// Index built by GetAssignmentsByAssignee: the everyone layer, plus a group-to-value map for
    /// each team or user assignee.
    /// </summary>
    private record AssignmentsByAssignee(
        IReadOnlyDictionary<AssignmentGroup, AssignmentValue> EveryoneAssignments,
        IReadOnlyDictionary<Assignee, IReadOnlyDictionary<AssignmentGroup, AssignmentValue>> AssigneeAssignments);

    /// <summary>
    /// Order matters: a group found in several layers is built as everyone, then
    /// existing.Merge(team), then existing.Merge(user). For example, everyone G=A and user G=B with
    /// no team entry gives G=A.Merge(B); a group found in only one layer keeps that layer's value.
    /// </summary>
    public static IReadOnlyDictionary<AssignmentGroup, AssignmentValue> GetEffectiveAssignments(
        IReadOnlyDictionary<AssignmentGroup, AssignmentValue> everyoneAssignments,
        IReadOnlyDictionary<AssignmentGroup, AssignmentValue> teamAssignments,
        IReadOnlyDictionary<AssignmentGroup, AssignmentValue> userAssignments)
    {
        using var task = Profiler.Task("AssignmentResolver.GetEffectiveAssignments");

        var effectiveAssignments = new Dictionary<AssignmentGroup, AssignmentValue>();

        // Null layers are accepted so that missing team or user maps can be passed straight
        // through.
        void OverwriteEffectiveValues(IReadOnlyDictionary<AssignmentGroup, AssignmentValue>? assignments)
        {
            if (assignments == null)
                return;

            foreach (var (assignmentGroup, assignmentValue) in assignments)
                effectiveAssignments[assignmentGroup] = effectiveAssignments.TryGetValue(assignmentGroup, out var existingValue)
                    ? existingValue.Merge(assignmentValue)
                    : assignmentValue;
        }

        OverwriteEffectiveValues(everyoneAssignments);
        OverwriteEffectiveValues(teamAssignments);
        OverwriteEffectiveValues(userAssignments);

        return effectiveAssignments;
    }

    private static AssignmentsByAssignee GetAssignmentsByAssignee(IEnumerable<Assignment> assignments)
    {
        using var task = Profiler.Task("AssignmentResolver.GetAssignmentsByAssignee");

        Dictionary<AssignmentGroup, AssignmentValue>? everyoneAssignments = null;
        Dictionary<Assignee, Dictionary<AssignmentGroup, AssignmentValue>>? assigneeAssignments = null;

        // Entries equal to AssignmentValue.Empty are dropped, so they neither create a map nor
        // take part in a merge. A null assignee marks an assignment for everyone, and repeated
        // entries for the same assignee and group are merged in input order.
        foreach (var assignment in assignments.Where(static assignment => assignment.Value != AssignmentValue.Empty))
        {
            if (assignment.Key.Assignee == null)
            {
                everyoneAssignments ??= new Dictionary<AssignmentGroup, AssignmentValue>();

                everyoneAssignments[assignment.Key.Group] =
                    everyoneAssignments.TryGetValue(assignment.Key.Group, out var existingValue)
                        ? existingValue.Merge(assignment.Value)
                        : assignment.Value;
            }
            else
            {
                assigneeAssignments ??= new Dictionary<Assignee, Dictionary<AssignmentGroup, AssignmentValue>>();

                if (!assigneeAssignments.TryGetValue(assignment.Key.Assignee, out var assigneeAssignment))
                {
                    assigneeAssignment = new Dictionary<AssignmentGroup, AssignmentValue>();
                    assigneeAssignments[assignment.Key.Assignee] = assigneeAssignment;
                }

                assigneeAssignment[assignment.Key.Group] =
                    assigneeAssignment.TryGetValue(assignment.Key.Group, out var existingValue)
                        ? existingValue.Merge(assignment.Value)
                        : assignment.Value;
            }
        }

        // Dictionaries are created only when needed; if no assignment reached one, the shared
        // empty read-only dictionary is used. The per-assignee map is rebuilt with ToDictionary
        // only to widen its value type, and the inner dictionaries are reused as they are.
        return new AssignmentsByAssignee((IReadOnlyDictionary<AssignmentGroup, AssignmentValue>?)everyoneAssignments ?? ReadOnlyDictionary<AssignmentGroup, AssignmentValue>.Empty,
            (IReadOnlyDictionary<Assignee, IReadOnlyDictionary<AssignmentGroup, AssignmentValue>>?)assigneeAssignments?.ToDictionary(static x => x.Key, static y => (IReadOnlyDictionary<AssignmentGroup, AssignmentValue>)y.Value) ??
            ReadOnlyDictionary<Assignee, IReadOnlyDictionary<AssignmentGroup, AssignmentValue>>.Empty);
    }
}
