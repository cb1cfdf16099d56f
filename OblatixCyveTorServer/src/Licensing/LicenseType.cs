namespace Oblatix.CyveTor.Server.Licensing;

/// <summary>
/// LicenseKey is 0, the default value of this type.
/// </summary>
internal enum LicenseType
{
    LicenseKey,
    DeveloperLicense,
}
