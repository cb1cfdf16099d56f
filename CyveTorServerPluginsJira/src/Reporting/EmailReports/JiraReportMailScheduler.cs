using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Server.Plugins.Scheduler;

namespace CyveTor.Server.Plugins.Jira.Reporting.EmailReports;

/// <summary>
/// Sends the sync report mail when the server starts and every day after.
/// </summary>
public class JiraReportMailScheduler(JiraReportMailSender mailSender, ILogger<JiraReportMailScheduler> logger) : IPluginScheduler
{
    private static readonly TimeSpan Period = TimeSpan.FromDays(1);
    private readonly SemaphoreSlim _running = new(1, 1);
    private Timer? _timer;

    public void Start()
    {
        _timer = new Timer(_ => SendAsync().Forget(), null, TimeSpan.Zero, Period);
    }

    public void Stop()
    {
        _timer?.Dispose();
        // A send under way ends, and marks its reports sent, before the server stops.
        _running.Wait();
        _running.Release();
    }

    private async Task SendAsync()
    {
        await _running.WaitAsync().ConfigureAwait(false);
        try
        {
            await mailSender.SendMailAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Could not send the Jira sync report mail.");
        }
        finally
        {
            _running.Release();
        }
    }
}
