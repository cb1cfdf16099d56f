using System.Text.Json;
using Oblatix.CyveTor.Server.Licensing;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

/// <summary>
/// The settings handed to the tracking clients; <see cref="Global" /> is their JSON for every client.
/// </summary>
public record StoredClientSettings(string? Global);

public class ClientSettingsDto
{
    public ClientSettingsLicensingDto? Licensing { get; set; }

    public ClientSettingsTrackingDto? Tracking { get; set; }
}

public class ClientSettingsLicensingDto
{
    public string? License { get; set; }
}

public class ClientSettingsTrackingDto
{
    public bool? AllowDeleteTrackedDataAndScreenshots { get; set; }
}

public class ClientLicenseDto
{
    public string? LicenseKey { get; set; }

    public string? Passphrase { get; set; }

    /// <summary>
    /// The licence string is encoded from the key and passphrase.
    /// </summary>
    public string ToLicense() => CyveTorLicense.FromKey(LicenseKey, Passphrase).Encode();
}

public static class ClientSettingsKeys
{
    public const string Licensing = "licensing";
}

public static class ClientSettingsExtensions
{
    private const string Key = "clientSettings";

    /// <summary>
    /// Never null: with nothing stored, Global is null.
    /// </summary>
    public static StoredClientSettings GetClientSettings(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<StoredClientSettings>(Key) ?? new StoredClientSettings(null);

    public static void SetClientSettings(this IGlobalAppSettingsUpdater updater, StoredClientSettings settings) =>
        updater.Update(Key, settings);

    /// <summary>
    /// A null or empty Global gives an empty DTO; otherwise the JSON is read with the dynamic
    /// settings options.
    /// </summary>
    public static ClientSettingsDto DeserializeGlobal(this StoredClientSettings settings) =>
        string.IsNullOrEmpty(settings.Global) ? new ClientSettingsDto() : JsonSerializer.Deserialize<ClientSettingsDto>(settings.Global, DynamicSettings.JsonOptions)!;
}
