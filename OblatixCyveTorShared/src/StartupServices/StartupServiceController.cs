using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Shared.StartupServices;

/// <summary>
/// Starts every registered <see cref="IStartupService" /> when the host starts and stops them, in
/// reverse order, when it stops or when asked to.
/// </summary>
public class StartupServiceController : IHostedService
{
    private readonly IEnumerable<IStartupService> _services;
    private readonly ILogger<StartupServiceController> _logger;
    /// <summary>
    /// Only services whose StartAsync finished are stopped. The lock guards against a stop running
    /// during start.
    /// </summary>
    private readonly List<IStartupService> _started = new();

    public StartupServiceController(IEnumerable<IStartupService> services, ILogger<StartupServiceController> logger)
    {
        _services = services;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Services start one at a time. An exception leaves the rest unstarted and propagates.
        foreach (var service in _services)
        {
            var result = await service.StartAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("{Service} started: {Result}", service.GetType().Name, result);
            lock (_started)
            {
                _started.Add(service);
            }
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => StopAllServicesAsync(Timeout.InfiniteTimeSpan, cancellationToken);

    public async Task StopAllServicesAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        IStartupService[] started;
        lock (_started)
        {
            // Stops in reverse start order. Clearing makes a second stop do nothing.
            started = _started.AsEnumerable().Reverse().ToArray();
            _started.Clear();
        }

        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // InfiniteTimeSpan means no timeout. The timeout covers all services together, not each
        // one.
        timeoutSource.CancelAfter(timeout);
        foreach (var service in started)
        {
            try
            {
                await service.StopAsync(timeoutSource.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not stop {Service}", service.GetType().Name);
            }
        }
    }
}
