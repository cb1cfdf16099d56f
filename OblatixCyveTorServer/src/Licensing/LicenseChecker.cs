/*
 * Works out the active edition from the license string in the global-scope client settings.
 * GetEdition decodes that string with CyveTorLicense.Decode. It then returns the master developer
 * edition directly, or looks up the key and passphrase through LicenseKeyListService, returning
 * null when either step yields nothing.
 */
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Licensing;

internal class LicenseChecker
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly LicenseKeyListService _licenseKeyListService;

    public LicenseChecker(
        GlobalAppSettings globalAppSettings,
        LicenseKeyListService licenseKeyListService)
    {
        _globalAppSettings = globalAppSettings;
        _licenseKeyListService = licenseKeyListService;
    }

    public CyveTorEdition? GetEdition()
    {
        var snapshot = _globalAppSettings.GetSnapshotForGlobalScope();
        var settings = snapshot.GetClientSettings().DeserializeGlobal();

        ClientSettingsLicensingDto? licensingSettings = settings.Licensing;

        // A missing Licensing section passes null here, and Decode returns null for it, so absent
        // settings give no edition.
        var globalLicenseSettings = CyveTorLicense.Decode(licensingSettings?.License);

        if (globalLicenseSettings is null) return null;

        // Developer licenses carry no key or passphrase, so they skip the key-list lookup.
        if (globalLicenseSettings.LicenseType is LicenseType.DeveloperLicense)
        {
            return CyveTorEdition.MasterDeveloperLicense;
        }

        var keyHashWithLicense = _licenseKeyListService.ParseKeyToHashWithLicense(
            globalLicenseSettings.Key,
            globalLicenseSettings.Passphrase);

        if (keyHashWithLicense is null)
        {
            return null;
        }

        return new CyveTorEdition(globalLicenseSettings, keyHashWithLicense);
    }
}
