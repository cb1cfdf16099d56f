using Oblatix.CyveTor.Shared.AsyncHelpers;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment;

/// <summary>
/// Runs the automatic category assignment one run at a time: a minute after the start, then every
/// hour, and after the delay a <see cref="Schedule" /> call names. A pause holds runs off.
/// </summary>
public class CategoriesAutomaticAssignmentScheduler(CategoriesAutomaticAssignmentService service, ILogger<CategoriesAutomaticAssignmentScheduler> logger)
{
    private static readonly TimeSpan Period = TimeSpan.FromHours(1);
    private readonly AsyncLock _runLock = new();
    private readonly CancellationTokenSource _stopping = new();
    private Timer? _timer;

    public bool IsRunning { get; private set; }

    /// <summary>
    /// The callback starts the run and does not wait for it. A tick that comes while a run is going
    /// waits on the run lock, so runs never overlap.
    /// </summary>
    public void Start() => _timer = new Timer(_ => _ = RunAsync(), null, TimeSpan.FromMinutes(1), Period);

    /// <summary>
    /// The next run comes after the delay and then every hour. Before Start this does nothing.
    /// </summary>
    public void Schedule(TimeSpan delay) => _timer?.Change(delay, Period);

    /// <summary>
    /// Runs wait until the returned handle is disposed.
    /// </summary>
    public Task<IDisposable> PauseAsync() => _runLock.LockAsync();

    public async Task StopAsync()
    {
        await _stopping.CancelAsync().ConfigureAwait(false);
        if (_timer != null)
        {
            await _timer.DisposeAsync().ConfigureAwait(false);
        }

        // Waits for a running run to finish, then keeps the lock, so no later run can start.
        await _runLock.LockAsync().ConfigureAwait(false);
    }

    private async Task RunAsync()
    {
        IDisposable runLock;
        try
        {
            // Once stopping has begun, a run still waiting for the lock gives up instead of
            // starting.
            runLock = await _runLock.LockAsync(_stopping.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        try
        {
            IsRunning = true;
            await service.StartAutomaticCategoriesAssignmentAsync(_stopping.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (!_stopping.IsCancellationRequested)
        {
            // Failures are logged and the timer keeps going. Failures that happen during stopping
            // are dropped without a log entry.
            logger.LogError(e, "Automatic categories assignment failed");
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            IsRunning = false;
            runLock.Dispose();
        }
    }
}
