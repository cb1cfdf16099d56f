using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.Screenshots.Settings;

/// <summary>
/// Screenshots kept on the server: a null <see cref="Dir" /> is the default folder, a null
/// <see cref="KeepDays" /> keeps them without limit.
/// </summary>
public class ScreenshotsSettings(bool enabled, string? dir, bool? fullHierarchy, int? keepDays, bool pathSet)
{
    public bool Enabled { get; } = enabled;

    public string? Dir { get; } = dir;

    public bool? FullHierarchy { get; } = fullHierarchy;

    public int? KeepDays { get; } = keepDays;

    public bool PathSet { get; } = pathSet;
}

public static class ScreenshotsSettingsExtensions
{
    private const string Key = "screenshots";

    public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<ScreenshotsSettings>(Key) ?? new ScreenshotsSettings(false, null, null, null, false);

    public static void SetScreenshotsSettings(this IGlobalAppSettingsUpdater updater, ScreenshotsSettings settings) => updater.Update(Key, settings);

    public static void SetScreenshotsEnabled(this IGlobalAppSettingsUpdater updater, bool enabled) => updater.Update(Key + ".enabled", enabled);
}
