/*
 * Startup hook for automatic category assignment. On start it starts the assignment scheduler and
 * then the update-running provider, and on stop it awaits the scheduler's asynchronous stop.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment;
using Oblatix.CyveTor.Shared.StartupServices;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories;

public class CategoriesStartupService(
    CategoriesAutomaticAssignmentScheduler categoriesAutomaticAssignmentScheduler,
    AutomaticCategoriesUpdateRunningProvider automaticCategoriesUpdateRunningProvider) : IStartupService
{
    private readonly CategoriesAutomaticAssignmentScheduler _categoriesAutomaticAssignmentScheduler = categoriesAutomaticAssignmentScheduler;
    private readonly AutomaticCategoriesUpdateRunningProvider _automaticCategoriesUpdateRunningProvider = automaticCategoriesUpdateRunningProvider;

    /// <summary>
    /// Neither start call is awaited, so success is reported as soon as both return.
    /// </summary>
    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        _categoriesAutomaticAssignmentScheduler.Start();
        _automaticCategoriesUpdateRunningProvider.Start();

        return Task.FromResult(StartupServiceStartResult.Success);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _categoriesAutomaticAssignmentScheduler.StopAsync().ConfigureAwait(false);
    }
}
