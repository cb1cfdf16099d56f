/*
 * Computes how a find-and-replace on auto-tag names would reshape the existing tag list, without
 * saving anything. The selected tags' names are rewritten first. Every existing tag is then
 * rekeyed, so tags whose keys become equal merge into one survivor that absorbs the others' rules.
 * Finally, ApplyToTheseAutoTags references to a renamed name that no longer exists are redirected
 * to the new name.
 */
using Oblatix.CyveTor.Client.Plugins.Tags.TagEditor;
using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Tags;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests
{
    public class GetAutoTagsAfterReplaceRequestHandler : IRequestHandler<GetAutoTagsAfterReplaceRequest, GetAutoTagsAfterReplaceResponse>
    {
        public Task<GetAutoTagsAfterReplaceResponse> Handle(GetAutoTagsAfterReplaceRequest request, CancellationToken cancellationToken)
        {
            var tagsToUpdate = request.ExistingAutoTags.Where(a => request.SelectedAutoTagIds.Contains(a.Id)).Select(a =>
            {
                var key = AutoTagModelUniqueKey.GetUniqueKeyFromReplace(a);
                return new
                {
                    key,
                    value = key.Name,
                };
            }).ToArray();

            // Result i is paired with tagsToUpdate[i] by position, and ToDictionary throws if two
            // selected tags share a key.
            var replacementMap = TagListReplaceHelper.FindAndReplace(
                    tagsToUpdate.Select(a => a.key.Name),
                    string.IsNullOrEmpty(request.Find) ? "" : TagUtil.GetTagCombinationDisplayKeyFromName(request.Find),
                    string.IsNullOrEmpty(request.Replace) ? "" : TagUtil.GetTagCombinationDisplayKeyFromName(request.Replace))
                .Select((a, c) => new KeyValuePair<AutoTagModelUniqueKey, string>(tagsToUpdate[c].key, a))
                .ToDictionary(a => a.Key, a => a.Value);

            var replacedData = request.ExistingAutoTags
                .Select(a => new { key = AutoTagModelUniqueKey.GetUniqueKeyFromReplace(a), value = a })
                .Select(a => a with { key = a.key with { Name = replacementMap.GetValueOrDefault(a.key, a.key.Name) } })
                .GroupBy(a => a.key, a => a.value)
                .Select(a =>
                {
                    // If "Job" (Order 1) is renamed to an existing "Work" (Order 2) with otherwise
                    // equal keys, "Work" ranks first and survives despite its higher Order.
                    var singleReduceIdCandidates = a
                        .OrderByDescending(c => c.Name == a.Key.Name) // candidates whose name already matches come first
                        .ThenBy(i => i.Order) // then by order
                        .ToArray();

                    var survivor = singleReduceIdCandidates.First();
                    survivor = survivor with { Name = a.Key.Name };
                    // Each later candidate's rules are filtered through GetUniqueRules against the
                    // growing survivor before being appended.
                    foreach (var c in singleReduceIdCandidates.Skip(1)) survivor = survivor with { Rules = survivor.Rules.Concat(ReplaceAutoTagModel.GetUniqueRules(survivor, c.Rules)).ToArray() };

                    return survivor;
                })
                .ToArray();

            // find the dependants that can reference title combination name
            var existingNames = replacedData.Select(a => a.Name).Distinct().ToArray();
            // Keyed by old name; DistinctBy keeps the first pair, so the same old name under
            // different keys cannot break ToDictionary.
            var replacedNames  = replacementMap.DistinctBy(a => a.Key.Name).ToDictionary(a => a.Key.Name, a => a.Value);
            
            // Names that still exist after merging are left as they are.
            var dependantsNameAdjustments = replacedData
                .SelectMany(a => a.ApplyToTheseAutoTags).Distinct().Where(a => !existingNames.Contains(a))
                .Select(a => (oldName: a, newName: replacedNames.TryGetValue(a, out var r) ? r : null)) // try to get newName from replacement map
                .Where(a => a.newName != null) // keep those that have replacement
                .ToDictionary(a => a.oldName, a => a.newName!);

            foreach (var a in replacedData.ToArray())
            {
                // The index pairs are copied to an array before the loop writes into the same
                // array.
                foreach (var (newName, idx) in a.ApplyToTheseAutoTags.Select((a, c) => (a, c)).ToArray())
                {
                    if (dependantsNameAdjustments.TryGetValue(newName, out var r))
                        a.ApplyToTheseAutoTags[idx] = r ?? throw new ArgumentNullException(nameof(newName));
                }
            }

            return Task.FromResult(new GetAutoTagsAfterReplaceResponse(replacedData));
        }
    }
}
