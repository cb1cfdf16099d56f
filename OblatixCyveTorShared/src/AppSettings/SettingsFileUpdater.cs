/*
 * Reads and rewrites one settings file. Snapshots re-read it without locking. An updater is
 * returned only once the write semaphore is held and releases it on disposal, so an undisposed
 * updater blocks all later writers.
 */
namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// The settings file in the data folder (database provider, connection strings, web host), read
/// before any database exists. Writers are serialized; a commit replaces the file whole.
/// </summary>
public class SettingsFileUpdater
{
    private readonly string _path;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public SettingsFileUpdater(string path)
    {
        _path = path;
    }

    public IGlobalAppSettingsSnapshot GetSnapshot() => new DynamicSettingsSnapshot((SettingsScope.Global, Read()));

    public async Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken = default)
    {
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new FileUpdater(this, Read());
    }

    /// <summary>
    /// A missing file is passed on as null content instead of throwing.
    /// </summary>
    private DynamicSettings Read() => new(File.Exists(_path) ? File.ReadAllText(_path) : null);

    private sealed class FileUpdater(SettingsFileUpdater owner, DynamicSettings settings)
        : DynamicSettingsUpdater((SettingsScope.Global, settings))
    {
        private bool _disposed;

        public override async Task CommitAsync(CancellationToken cancellationToken = default)
        {
            // Content goes to a .tmp file first and is then moved over the target, so a failed
            // write leaves the existing file untouched.
            var temp = owner._path + ".tmp";
            await File.WriteAllTextAsync(temp, Changed.Serialize(), cancellationToken).ConfigureAwait(false);
            File.Move(temp, owner._path, true);
        }

        public override void Dispose()
        {
            // The flag keeps a second Dispose from releasing the semaphore twice.
            if (!_disposed)
            {
                _disposed = true;
                owner._writeLock.Release();
            }
        }
    }
}
