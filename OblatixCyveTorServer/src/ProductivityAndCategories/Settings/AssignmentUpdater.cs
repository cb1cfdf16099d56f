/*
 * Collects pending changes to a snapshot of productivity assignments and writes the affected
 * categories back to the database in one save. Update records the latest value per key, with
 * AssignmentValue.Empty marking a removal, and GetAssignments overlays those changes on the
 * snapshot. CommitAsync finds the categories that changed, rebuilds their full lists from that
 * merged view, saves one row per category and invalidates the reader's cache. The lock passed in
 * is held until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings.Database;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;

public class AssignmentUpdater : IDisposable
{
    private readonly IReadOnlyList<Assignment> _existingAssignments;
    private readonly ProductivityAssignmentsDatabase _database;
    private readonly ProductivityAssignmentsReader _productivityAssignmentsReader;
    private readonly IDisposable _updaterLock;
    /// <summary>
    /// Pending changes, one per key; a later Update for the same key replaces the earlier one.
    /// </summary>
    private readonly Dictionary<AssignmentKey, AssignmentValue> _updates = [];
    /// <summary>
    /// Set in a finally block, so a failed save still blocks further use.
    /// </summary>
    private bool _commited;
    private bool _disposed;

    public AssignmentUpdater(
        IReadOnlyList<Assignment> existingAssignments,
        ProductivityAssignmentsDatabase database,
        ProductivityAssignmentsReader productivityAssignmentsReader,
        IDisposable updaterLock)
    {
        _existingAssignments = existingAssignments;
        _database = database;
        _productivityAssignmentsReader = productivityAssignmentsReader;
        _updaterLock = updaterLock;
    }

    public IReadOnlyList<Assignment> GetAssignments()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(AssignmentUpdater));
        }

        if (_commited)
        {
            throw new InvalidOperationException("Cannot get assignments after commit");
        }

        return Impl().ToArray();

        IEnumerable<Assignment> Impl()
        {
            // Keys already overlaid on the snapshot, so the second loop only appends keys the
            // snapshot lacks.
            var visitedUpdates = new HashSet<AssignmentKey>();

            foreach (var existingAssignment in _existingAssignments)
            {
                if (_updates.TryGetValue(existingAssignment.Key, out var update))
                {
                    visitedUpdates.Add(existingAssignment.Key);
                    if (update == AssignmentValue.Empty)
                    {
                        continue;
                    }

                    // The original record is kept when the value is unchanged.
                    yield return existingAssignment.Value == update
                        ? existingAssignment
                        : existingAssignment with { Value = update };
                    continue;
                }

                yield return existingAssignment;
            }

            // An Empty update for a key that is not in the snapshot yields nothing.
            foreach (var update in _updates
                         .Where(u => u.Value != AssignmentValue.Empty && !visitedUpdates.Contains(u.Key))
                         .Select(u => new Assignment(u.Key, u.Value)))
            {
                yield return update;
            }
        }
    }

    public AssignmentUpdater Update(AssignmentKey key, AssignmentValue value)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(AssignmentUpdater));
        }

        if (_commited)
        {
            throw new InvalidOperationException("Cannot update assignments after commit");
        }

        _updates[key] = value;
        return this;
    }

    public async Task CommitAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(AssignmentUpdater));
        }

        if (_commited)
        {
            throw new InvalidOperationException("Cannot commit twice");
        }

        // ToDictionary throws if the snapshot holds the same key twice.
        var existingAssignmentByKey = _existingAssignments.ToDictionary(a => a.Key);
        var updatedCategoryIds = new HashSet<int?>();
        foreach (var (key, update) in _updates)
        {
            var existing = existingAssignmentByKey.GetValueOrDefault(key)?.Value;
            // Unchanged values, and removals of keys that never existed, touch no category.
            if (existing == update || (existing == null && update == AssignmentValue.Empty))
            {
                continue;
            }

            if (existing != null)
            {
                // Moving a key from category 1 to 2 adds both ids: category 1 must be rewritten
                // without it, and category 2 with it.
                updatedCategoryIds.Add(existing.CategoryId);
            }

            updatedCategoryIds.Add(update.CategoryId);
        }

        // With nothing to save, the updater is not marked committed and stays usable.
        if (!updatedCategoryIds.Any())
        {
            return;
        }

        // The merged view is grouped per touched category; a null category is keyed as -1 because
        // dictionary keys cannot be null.
        var assignmentsByUpdatedCategoryId = GetAssignments()
            .GroupBy(a => a.Value.CategoryId)
            .Where(g => updatedCategoryIds.Contains(g.Key))
            .ToDictionary(g => g.Key ?? -1, g => g.ToArray());

        var dataToSave = await Impl()
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        try
        {
            await _database.SaveAsync(dataToSave, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The reader cache is dropped and the updater closed whether or not the save succeeds.
            _productivityAssignmentsReader.InvalidateCache();
            _commited = true;
        }

        async IAsyncEnumerable<DatabaseProductivityAssignments> Impl()
        {
            var existingCategories = (await _database.GetAsync(updatedCategoryIds, cancellationToken)
                .ConfigureAwait(false)).ToDictionary(a => a.CategoryId ?? -1);
            var visitedCategoryIds = new HashSet<int>();

            foreach (var (categoryId, assignments) in assignmentsByUpdatedCategoryId)
            {
                visitedCategoryIds.Add(categoryId);

                // Existing rows keep their other fields and get the new list; new rows map -1 back
                // to a null category.
                yield return existingCategories.TryGetValue(categoryId, out var existingCategory)
                    ? existingCategory with { Assignments = assignments }
                    : DatabaseProductivityAssignments.CreateNew(categoryId is not -1 ? categoryId : null,
                        assignments);
            }

            // Touched categories left with no assignments still have database rows, so those rows
            // are saved with an empty list.
            foreach (var c in existingCategories.Where(kv => !visitedCategoryIds.Contains(kv.Key))
                         .Select(kv => kv.Value))
            {
                yield return c with { Assignments = [] };
            }
        }
    }

    public void Dispose()
    {
        // Repeated calls release the lock only once.
        if (_disposed)
        {
            return;
        }

        _updaterLock.Dispose();
        _disposed = true;
    }
}
