namespace Oblatix.CyveTor.Shared.AppSettings;

public interface IGlobalAppSettingsSnapshot
{
    /// <summary>
    /// The layers read, the most general first.
    /// </summary>
    SettingsScope[] Scopes { get; }

    /// <summary>
    /// The value of the most specific scope that holds the key, else default.
    /// </summary>
    T? Get<T>(string key);

    T[] GetArray<T>(string key);

    /// <summary>
    /// A copy of the most specific scope's document.
    /// </summary>
    DynamicSettings GetDynamicSettings();

    void Release();
}

public interface IGlobalAppSettingsUpdater : IGlobalAppSettingsSnapshot, IDisposable
{
    /// <summary>
    /// Changes the most specific scope; nothing is stored before <see cref="CommitAsync" />.
    /// </summary>
    void Update(string key, object? value, UpdateOptions options = UpdateOptions.None);

    void Delete(string key);

    string[] GetAllRootKeys();

    Task CommitAsync(CancellationToken cancellationToken = default);
}
