/*
 * Handles the UI request that turns automatic category assignment on or off. The caller must hold
 * the EditProductivity permission. While the automatic assignment scheduler is paused, all
 * assignments are cleared and committed, and then the app settings are updated and committed.
 * After the pause ends, a new scheduler run is queued when categories are enabled or multitenancy
 * is on.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

[UiRequest(UiRequestAccess.RequireAuthorization)]
public record SaveEnableAutomaticCategoriesRequest(bool Enable) : IRequest<Unit>;

public class SaveEnableAutomaticCategoriesRequestHandler : IRequestHandler<SaveEnableAutomaticCategoriesRequest, Unit>
{
  private readonly GlobalAppSettings _appSettings;
  private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
  private readonly CategoriesAutomaticAssignmentScheduler _scheduler;
  private readonly IMultitenancySettings _multitenancySettings;
  private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;

  public SaveEnableAutomaticCategoriesRequestHandler(
      GlobalAppSettings appSettings,
      IAuthorizationTokenAccessor authorizationTokenAccessor,
      CategoriesAutomaticAssignmentScheduler scheduler,
      IMultitenancySettings multitenancySettings,
      AssignmentUpdaterFactory assignmentUpdaterFactory)
  {
    _appSettings = appSettings;
    _authorizationTokenAccessor = authorizationTokenAccessor;
    _scheduler = scheduler;
    _multitenancySettings = multitenancySettings;
    _assignmentUpdaterFactory = assignmentUpdaterFactory;
  }

  public async Task<Unit> Handle(SaveEnableAutomaticCategoriesRequest request, CancellationToken cancellationToken)
  {
    // Authorization is checked before the scheduler is paused or any data changes.
    _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditProductivity);

    // The pause handle stays open until both updaters have committed, so no scheduled run can
    // observe the half-updated state.
    using (await _scheduler.PauseAsync().ConfigureAwait(false))
    {
      using (var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false))
      {
        // Every assignment is removed whether the request enables or disables, and it is committed
        // before the settings change.
        assignmentUpdater.DeleteAll();
        await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
      }

      // With multitenancy enabled the default updater is used; otherwise the global-scope updater
      // is used.
      using (var updater = _multitenancySettings.Enabled
          ? await _appSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false)
          : await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false))
      {
        updater.SetAutomaticCategoriesEnabled(request.Enable);
        if (request.Enable is false)
        {
          // Automatic categories are removed only when disabling, but custom categories are
          // removed in both cases.
          updater.DeleteAutomaticCategories();
        }
        updater.DeleteCustomCategories();
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
      }
    }

    // This runs after the pause is released. A single-tenant disable queues no run, while every
    // other case schedules one a second later.
    if (request.Enable || _multitenancySettings.Enabled)
    {
      _scheduler.Schedule(TimeSpan.FromSeconds(1));
    }

    return Unit.Value;
  }
}
