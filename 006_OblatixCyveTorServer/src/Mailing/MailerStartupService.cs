using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Mailing;

/// <summary>
/// Sends the due scheduled report mails every ten minutes while the server runs; a mail not yet due
/// is sent by a later run.
/// </summary>
public class MailerStartupService(Mailer mailer, ILogger<MailerStartupService> logger) : IStartupService
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(10);
    private readonly CancellationTokenSource _stop = new();
    private Task _run = Task.CompletedTask;

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        _run = RunAsync(_stop.Token);
        return Task.FromResult(StartupServiceStartResult.Run);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _stop.CancelAsync().ConfigureAwait(false);
        await _run.ConfigureAwait(false);
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(Interval);
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                try
                {
                    await mailer.SendMailsAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    logger.LogError(exception, "The scheduled report mails failed.");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
