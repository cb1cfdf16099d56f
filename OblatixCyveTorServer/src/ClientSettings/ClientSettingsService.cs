/*
 * Stores a client license in the global client settings. The license key, when present, must first
 * pass encryption. The license is then written under the licensing key of the global scope through
 * an updater, which is committed at the end. The Autofac module registers the controller and this
 * service as single instances.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;


namespace Oblatix.CyveTor.Server.ClientSettings;


public class ClientSettingsService
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly LicenseEncryptor _licenseEncryptor;

    public ClientSettingsService(GlobalAppSettings globalAppSettings, LicenseEncryptor licenseEncryptor)
    {
        _globalAppSettings = globalAppSettings;
        _licenseEncryptor = licenseEncryptor;
    }

    public async Task SetClientLicenseAsync(ClientLicenseDto license, CancellationToken cancellationToken = default)
    {
        if (license.LicenseKey != null)
        {
            var encryptedKey = _licenseEncryptor.Encrypt(license.LicenseKey);
            // A null result from the encryptor aborts before the updater is opened, so no settings
            // are changed.
            if (encryptedKey == null)
                throw new InvalidOperationException("Failed to encrypt license key");
        }

        var data = new ClientSettingsLicensingDto { License = license.ToLicense() };
        using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);
        var settings = updater.GetClientSettings();
        // The with expression keeps every other property of the settings and replaces only Global
        // with its re-serialized form.
        updater.SetClientSettings(settings with
        {
            Global = new DynamicSettings(settings.Global).Update(ClientSettingsKeys.Licensing, data).Serialize(),
        });
        await updater.CommitAsync(cancellationToken);
    }
}


public class ClientSettingsModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<ClientSettingsController>().SingleInstance();
        builder.RegisterType<ClientSettingsService>().SingleInstance();
    }
}
