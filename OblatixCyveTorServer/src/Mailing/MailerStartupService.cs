using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Mailing;

/// <summary>
/// Sends the due scheduled report mails every ten minutes while the server runs; a mail not yet due
/// is sent by a later run. The run acts for no user and may read every timeline, since the reports
/// cover everyone.
/// </summary>
public class MailerStartupService(Mailer mailer, IUserContextScopeFactory userContextScopeFactory, ILogger<MailerStartupService> logger) : IStartupService
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(10);
    private static readonly UserContext ServerContext = new([SettingsScope.Global]) { AuthorizationToken = new(new HashSet<Operation> { Operation.ViewTimelines }) };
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

    public async Task SendMailsAsync(CancellationToken cancellationToken)
    {
        using var scope = userContextScopeFactory.Create(ServerContext);
        await mailer.SendMailsAsync(cancellationToken).ConfigureAwait(false);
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
                    await SendMailsAsync(cancellationToken).ConfigureAwait(false);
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
