namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages;

/// <summary>
/// One card of the setup's dashboard.
/// </summary>
public interface IConfigSummary
{
    Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken = default);
}
