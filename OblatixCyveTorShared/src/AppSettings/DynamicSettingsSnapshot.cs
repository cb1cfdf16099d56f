namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// Settings read from layered documents; a later layer overrides an earlier one key by key.
/// </summary>
public class DynamicSettingsSnapshot : IGlobalAppSettingsSnapshot
{
    protected readonly (SettingsScope Scope, DynamicSettings Settings)[] Layers;

    public DynamicSettingsSnapshot(params (SettingsScope Scope, DynamicSettings Settings)[] layers)
    {
        Layers = layers;
    }

    public SettingsScope[] Scopes => Layers.Select(x => x.Scope).ToArray();

    public T? Get<T>(string key)
    {
        for (var i = Layers.Length - 1; i >= 0; i--)
        {
            if (Layers[i].Settings.Contains(key))
            {
                return Layers[i].Settings.Get<T>(key);
            }
        }

        return default;
    }

    public T[] GetArray<T>(string key) => Get<T[]>(key) ?? [];

    public DynamicSettings GetDynamicSettings() => new(Layers[^1].Settings.Serialize());

    public void Release()
    {
    }
}

/// <summary>
/// A snapshot whose most specific layer can be changed and then stored by <see cref="CommitAsync" />.
/// </summary>
public abstract class DynamicSettingsUpdater : DynamicSettingsSnapshot, IGlobalAppSettingsUpdater
{
    protected DynamicSettingsUpdater(params (SettingsScope Scope, DynamicSettings Settings)[] layers)
        : base(layers)
    {
    }

    protected DynamicSettings Changed => Layers[^1].Settings;

    public void Update(string key, object? value, UpdateOptions options = UpdateOptions.None)
    {
        Changed.Update(key, value, options);
    }

    public void Delete(string key) => Changed.Delete(key);

    public string[] GetAllRootKeys() => Changed.GetRootKeys();

    public abstract Task CommitAsync(CancellationToken cancellationToken = default);

    public virtual void Dispose()
    {
    }
}
