namespace Oblatix.CyveTor.Server.Screenshots;

/// <summary>
/// The screenshots devices upload. Only what the user service calls is here; until screenshots are
/// stored there are none.
/// </summary>
public class ScreenshotsDiagnosticsService
{
    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken) => Task.CompletedTask;
}
