namespace Oblatix.CyveTor.Server.Licensing;

internal record CyveTorEdition(CyveTorLicense License, KeyHashWithLicense KeyHash)
{
    public static readonly CyveTorEdition MasterDeveloperLicense = new(CyveTorLicense.DeveloperLicense, new KeyHashWithLicense(false, null, null, null));
}

/// <summary>
/// The hashes of the issued licence keys with what each grants. None can be had here, so no key
/// is found.
/// </summary>
internal class LicenseKeyListService
{
    private readonly Dictionary<string, KeyHashWithLicense> _issuedKeys = new();

    public KeyHashWithLicense? ParseKeyToHashWithLicense(string? key, string? passphrase) =>
        key == null ? null : _issuedKeys.GetValueOrDefault(LicenseKeyHashGenerator.GenerateHash(key + passphrase));
}
