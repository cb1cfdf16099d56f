/*
 * Fills in missing categories for application and website groups by asking a web categorization
 * client about them, either once or once per user context when multitenancy is on. For each run it
 * first collects top report groups that have no tenant-wide assignment (no assignee) carrying a
 * productivity type or category. It then fetches the category list and merges it with stored
 * categories still referenced by assignments, saving the result and its ETag to app settings.
 * Finally it sends the unassigned groups in batches of up to 1000, one request per distinct
 * descriptor, and commits the returned assignments batch by batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings.Database;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.TopGroups;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment
{
    public class CategoriesAutomaticAssignmentService
    {
        private readonly GlobalAppSettings _appSettings;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly IUserDatabase _userDatabase;
        private readonly UserContextFactory _userContextFactory;
        private readonly IUserContextScopeFactory _userContextScopeFactory;
        private readonly AdminTopGroupReport _adminTopGroupReport;
        private readonly WebCatClient _webCatClient;
        private readonly IActivityReportDatabase _activityReportDatabase;
        private readonly ILogger<CategoriesAutomaticAssignmentService> _logger;
        private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
        private readonly ProductivityAssignmentsReader _productivityAssignmentsReader;

        public CategoriesAutomaticAssignmentService(GlobalAppSettings appSettings,
            IMultitenancySettings multitenancySettings,
            IUserDatabase userDatabase,
            UserContextFactory userContextFactory,
            IUserContextScopeFactory userContextScopeFactory,
            AdminTopGroupReport adminTopGroupReport,
            WebCatClient webCatClient,
            IActivityReportDatabase activityReportDatabase,
            ILogger<CategoriesAutomaticAssignmentService> logger,
            AssignmentUpdaterFactory assignmentUpdaterFactory,
            ProductivityAssignmentsReader productivityAssignmentsReader)
        {
            _appSettings = appSettings;
            _multitenancySettings = multitenancySettings;
            _userDatabase = userDatabase;
            _userContextFactory = userContextFactory;
            _userContextScopeFactory = userContextScopeFactory;
            _adminTopGroupReport = adminTopGroupReport;
            _webCatClient = webCatClient;
            _activityReportDatabase = activityReportDatabase;
            _logger = logger;
            _assignmentUpdaterFactory = assignmentUpdaterFactory;
            _productivityAssignmentsReader = productivityAssignmentsReader;
        }

        /// <summary>
        /// With multitenancy on, each user is processed in turn under a scope built from that
        /// user's context; there is no catch here, so an exception for one user ends the loop for
        /// all later users.
        /// </summary>
        public async Task StartAutomaticCategoriesAssignmentAsync(CancellationToken cancellationToken)
        {
            if (_multitenancySettings.Enabled)
            {
                var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
                foreach (var user in users)
                {
                    var userContext = await _userContextFactory.CreateAsync(user, cancellationToken).ConfigureAwait(false);
                    // The tenant work runs while this scope is alive, and the scope is disposed
                    // before the next user's context is created.
                    using (_userContextScopeFactory.Create(userContext))
                    {
                        await AssignCategoriesForTenantAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            else
            {
                await AssignCategoriesForTenantAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task AssignCategoriesForTenantAsync(CancellationToken cancellationToken)
        {
            // The setting is read inside the current scope, so it is checked per tenant; when
            // disabled, nothing is logged and the finally block below is not entered.
            if (!_appSettings.GetSnapshot().GetAutomaticCategoriesEnabled())
            {
                return;
            }

            try
            {
                _logger.LogInformation("Automatic categories assignment started");
                // Materialized once because the groups are counted, filtered for OS lookup and
                // batched, and re-enumerating the async sequence would rerun the reads and report
                // query.
                var unassignedGroups =
                    await GetUnassignedGroups(cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
                if (unassignedGroups.Any())
                {
                    _logger.LogInformation($"{unassignedGroups.Length} unassigned groups found.");
                }
                else
                {
                    _logger.LogInformation("No unassigned groups found.");
                    return;
                }

                // The response may be null; then CategoriesToUse falls back to the stored
                // categories and the settings update below is skipped.
                GetCategoriesResponse? getCategoriesResponse =
                    await _webCatClient.GetCategoriesAsync(cancellationToken).ConfigureAwait(false);

                var categoryById = await CategoriesToUse(getCategoriesResponse, cancellationToken).ConfigureAwait(false);

                if (getCategoriesResponse is not null)
                {
                    using var updater = _multitenancySettings.Enabled
                        ? await _appSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false)
                        : await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
                    updater.SetAutomaticCategoriesETag(getCategoriesResponse.ETag);
                    // The stored list is the merged dictionary, not just the response, so the
                    // logged count can be smaller than what is saved. ETag and categories are
                    // written through the same updater and committed together.
                    updater.SetAutomaticCategories(categoryById.Values.ToArray());
                    _logger.LogInformation($"Updated categories ({getCategoriesResponse.Content.Categories.Count})");
                    await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }

                // Operating systems are looked up only for application groups, so website groups
                // get no entry and their request descriptor carries a null OS. Each CommonGroupId
                // must appear at most once in the result, since ToDictionary throws on duplicate
                // keys.
                var commonGroupIdAndOsName = await _activityReportDatabase.EntityReportDatabase
                    .GetCommonGroupsOperatingSystemsAsync(unassignedGroups.Where(ug=>ug.GroupType==ReportGroupType.Application).Select(x => x.CommonGroupId).ToArray(), cancellationToken)
                    .ToArrayAsync(cancellationToken)
                    .ConfigureAwait(false);
                var osByCommonGroupId = commonGroupIdAndOsName.ToDictionary(x => x.CommonGroupId, g => g.OperatingSystem);
                
                var newAssignmentCount = 0;
                // Each batch uses its own updater and commit, so with 2500 groups the batches hold
                // 1000, 1000 and 500, and a failure in the third leaves the first two committed.
                foreach (var unassignedGroupsBatch in unassignedGroups.Batch(1000))
                {
                    var newAssignments = await GetAssignments(unassignedGroupsBatch, categoryById, osByCommonGroupId, cancellationToken)
                        .ConfigureAwait(false);
                    using var assignmentUpdater =
                        await _assignmentUpdaterFactory.CreateAsync(cancellationToken);
                    foreach (var assignment in newAssignments)
                    {
                        assignmentUpdater.Update(assignment.Key, assignment.Value);
                    }

                    await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
                    // This counts assignments, not groups: uncategorized groups add nothing and
                    // one response can yield several assignments, so the numerator need not track
                    // the group total.
                    newAssignmentCount += newAssignments.Length;
                    _logger.LogInformation($"{newAssignmentCount}/{unassignedGroups.Length} new assignments commited.");
                }
            }
            finally
            {
                _logger.LogInformation("Automatic categories assignment ended");
            }
        }

        /// <summary>
        /// Builds the category set keyed by Id. With no response, the stored categories are
        /// returned unchanged (duplicate stored Ids would make ToDictionary throw). Otherwise
        /// response categories come first and UnionBy keeps the first item per Id, so the response
        /// wins on conflicts, and stored categories are kept only if some assignment uses them.
        /// Example: response Ids {1,2}, stored {2,3,4}, assignments use 3: result is 1 and 2 from
        /// the response plus stored 3, and 4 is dropped.
        /// </summary>
        private async Task<IReadOnlyDictionary<int, AutomaticCategorySetting>> CategoriesToUse(
            GetCategoriesResponse? getCategoriesResponse,
            CancellationToken cancellationToken)
        {
            var settingsSnapshot = _appSettings.GetSnapshot();

            var oldCategories =
                settingsSnapshot.GetAutomaticCategories() ?? Array.Empty<AutomaticCategorySetting>();

            if (getCategoriesResponse is null)
            {
                return oldCategories.ToDictionary(c => c.Id);
            }

            var assignments = await _productivityAssignmentsReader.GetAsync(cancellationToken).ConfigureAwait(false);
            var usedCategoryIds = assignments.All.Select(a => a.Value.CategoryId).Distinct().ToHashSet();
            var categoriesAssignmentsOutsideOfSettings =
                oldCategories.Where(c => usedCategoryIds.Contains(c.Id));

            var newCategoryById = getCategoriesResponse.Content.Categories.Select(CreateAutomaticCategorySetting)
                .UnionBy(categoriesAssignmentsOutsideOfSettings, c => c.Id)
                .ToDictionary(c => c.Id);


            return newCategoryById;
        }

        /// <summary>
        /// Streams top groups that still need a category. Assignments without an assignee are
        /// grouped by AssignmentGroup, keeping the first value per group in the reader's order, to
        /// form the tenant-wide lookup.
        /// </summary>
        private async IAsyncEnumerable<UnassignedGroup> GetUnassignedGroups(
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var assignments = await _productivityAssignmentsReader.GetAsync(cancellationToken).ConfigureAwait(false);
            var assignmentsWithNoUser = assignments.All.Where(x => x.Key.Assignee is null)
                .GroupBy(a => a.Key.Group)
                .ToDictionary(a => a.Key, a => a.First().Value);

            var topGroups = _adminTopGroupReport
                .GetAsync(new AdminTopGroupQuery(GroupTypesExtensions.ReportGroupTypes,null), cancellationToken)
                .ConfigureAwait(false);
            await foreach (TopGroup group in topGroups)
            {
                // Browser applications are never yielded, so they are never sent for
                // categorization.
                if (group.IsBrowserApp())
                    continue;
                
                var productivity = assignmentsWithNoUser.GetValueOrDefault(new AssignmentGroup(group.ReportGroupType.ToAssignmentGroupType(), group.Key));
                // A group is yielded when it has no tenant-wide assignment, or one whose
                // ProductivityType and CategoryId are both null; either value being set counts as
                // assigned.
                if (productivity?.ProductivityType is not null || productivity?.CategoryId is not null)
                    continue;

                yield return new UnassignedGroup(group.Key, group.ReportGroupType, group.CommonId);
            }
        }

        /// <summary>
        /// Maps each distinct request descriptor to the group keys that produced it, so keys that
        /// collapse to the same descriptor are sent once and all receive the answer. With value
        /// equality on GetGroupsRequestGroupModel, website keys "example.com " and "example.com"
        /// trim to the same name, with the same type, a null OS and a null process, and so share
        /// one entry.
        /// </summary>
        private async Task<Assignment[]> GetAssignments(
            UnassignedGroup[] unassignedGroups,
            IReadOnlyDictionary<int, AutomaticCategorySetting> automaticCategories,
            Dictionary<int, string> osByCommonGroupId,
            CancellationToken cancellationToken)
        {
            var groupKeyByRequestGroupModel = new Dictionary<GetGroupsRequestGroupModel, HashSet<string>>();
            foreach (UnassignedGroup unassignedGroup in unassignedGroups)
            {
                var (groupName, groupProcessName) = GetGroupNameAndProcess(unassignedGroup.GroupKey, unassignedGroup.GroupType);

                var os = GetOperatingSystem(unassignedGroup.CommonGroupId);
                var groupInfo = new GetGroupsRequestGroupModel(groupName, unassignedGroup.GroupType.ToString(), os,
                    groupProcessName);
                if (!groupKeyByRequestGroupModel.TryGetValue(groupInfo, out var groupKeys))
                {
                    groupKeys = new HashSet<string>();
                    groupKeyByRequestGroupModel.Add(groupInfo, groupKeys);
                }

                groupKeys.Add(unassignedGroup.GroupKey);
            }

            var assignmentList = new List<Assignment>();
            await foreach (var categorizedGroup in _webCatClient.GetGroupsAsync(
                               groupKeyByRequestGroupModel.Keys.ToArray(), cancellationToken).ConfigureAwait(false))
            {
                // The descriptor is rebuilt from the response fields to find the original keys. If
                // any field differs from what was sent, such as the OS or the name, no keys match
                // and the result is skipped. Results whose CategoryId is not in the merged
                // category set are skipped too.
                var requestedGroup = new GetGroupsRequestGroupModel
                (
                    Name: categorizedGroup.Name,
                    Type: categorizedGroup.Type,
                    OperatingSystem: categorizedGroup.OperatingSystem,
                    ProcessName: categorizedGroup.ProcessName
                );

                if (automaticCategories.TryGetValue(categorizedGroup.CategoryId, out var categorySetting) &&
                    groupKeyByRequestGroupModel.TryGetValue(requestedGroup, out var groupKeys))
                {
                    foreach (var groupKey in groupKeys)
                    {
                        // A null assignee makes this a tenant-wide assignment, the same kind
                        // GetUnassignedGroups checks. The group type comes from the response
                        // string, and an unrecognized type throws before this batch's commit.
                        var assignmentKey = new AssignmentKey(null,
                            new AssignmentGroup(GetAssignmentGroupType(categorizedGroup.Type), groupKey));
                        assignmentList.Add(new Assignment(assignmentKey,
                            AssignmentValue.CreateAutomatic(
                                categorySetting.ProductivityType.ParseProductivityType(true), categorySetting.Id)));
                    }
                }
            }

            return assignmentList.ToArray();

            // Returns null when the group has no OS entry or the entry is null; otherwise only the
            // text before the first ';' is sent, so "A;B" becomes "A".
            string? GetOperatingSystem(int commonGroupId)
            {
                if (!osByCommonGroupId.TryGetValue(commonGroupId, out var os))
                    return null;

                return os?.Split(';').FirstOrDefault();
            }
        }

        /// <summary>
        /// Requests send ReportGroupType names through ToString, and only the two names listed here
        /// are accepted back; any other value throws ArgumentOutOfRangeException.
        /// </summary>
        private static AssignmentGroupType GetAssignmentGroupType(string categorizedGroupType)
        {
            return categorizedGroupType switch
            {
                "Application" => AssignmentGroupType.Application,
                "WebSite" => AssignmentGroupType.WebSite,
                _ => throw new ArgumentOutOfRangeException(nameof(categorizedGroupType), categorizedGroupType, null)
            };
        }

        /// <summary>
        /// Copies the response category into the settings shape, so response categories and stored
        /// categories can be merged by Id in CategoriesToUse.
        /// </summary>
        private static AutomaticCategorySetting CreateAutomaticCategorySetting(CategoryModel category)
        {
            return new AutomaticCategorySetting(category.Id, category.Name, category.TranslationKey,
                category.ProductivityType, category.Color);
        }

        /// <summary>
        /// Non-application keys become a trimmed name with no process. Application keys are split
        /// with SplitFirst on ";", and both parts are trimmed, so the request descriptors do not
        /// depend on surrounding spaces.
        /// </summary>
        private static GroupNameAndProcess GetGroupNameAndProcess(string groupKey, ReportGroupType groupType)
        {
            if (groupType != ReportGroupType.Application)
                return new GroupNameAndProcess(groupKey.Trim(), null);

            var (name, process) = groupKey.SplitFirst(";");
            return new GroupNameAndProcess(name.Trim(), process.Trim());
        }

        private record GroupNameAndProcess(string Name, string? ProcessName);
    }
}
