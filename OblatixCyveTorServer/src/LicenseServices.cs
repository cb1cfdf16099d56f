using Microsoft.AspNetCore.DataProtection;

namespace Oblatix.CyveTor.Server;

public record ValidLicense(bool LicenseKeyExpired, DateOnly? FreeUpgradeExpirationDate, int? Quantity);

/// <summary>
/// Validates a licence name and key through the licence checker.
/// </summary>
public class LicenseDataProvider(ILicenseChecker licenseChecker)
{
    public ValidLicense? GetValidLicenseOrNull(string? licenseName, string? licenseKey)
    {
        var status = licenseName == null || licenseKey == null ? null : licenseChecker.CheckLicense(licenseName, licenseKey);
        return status == null ? null : new ValidLicense(status.Expired, status.ExpiryDate, status.Seats);
    }
}

/// <summary>
/// The keys posted for a licence; no keys mean a trial.
/// </summary>
public record LicenseKeys(string? LicenseName, string? LicenseKey)
{
    public static readonly LicenseKeys NoLicenseKeys = new(null, null);

    public static LicenseKeys Create(string? licenseName, string? licenseKey) => new(licenseName, licenseKey);
}

public class LicenseWriter(LicenseRepository repository) : ILicenseUpdater
{
    public Task ReplaceLicenseKeysAsync(LicenseKeys licenseKeys, CancellationToken cancellationToken) =>
        UpdateLicenseAsync(licenseKeys.LicenseKey == null ? LicenseInfo.Trial : LicenseInfo.License(licenseKeys.LicenseName ?? "", licenseKeys.LicenseKey), cancellationToken);

    public Task UpdateLicenseAsync(LicenseInfo licenseInfo, CancellationToken cancellationToken = default) =>
        repository.SaveAsync(licenseInfo, cancellationToken);
}

public record UserLicense(int? MaximumUsers)
{
    public int? MaximumActiveUsersCount => MaximumUsers;
}

public record ActiveLicense(UserLicense License);

public interface ILicenseHandler
{
    ActiveLicense? GetActiveLicense();
}

/// <summary>
/// The licence in force: a valid licence grants its quantity of users; a trial or no licence grants
/// none, so the callers' defaults apply.
/// </summary>
public class LicenseReader(LicenseRepository repository) : ILicenseHandler
{
    public ILicense? Read() => repository.GetLicense();

    public UserLicense? GetUserLicense()
    {
        var license = Read();
        return license?.Info.LicenseType == LicenseTypeEnum.License ? new UserLicense(license.Properties.Quantity) : null;
    }

    public ActiveLicense? GetActiveLicense() => GetUserLicense() is { } userLicense ? new ActiveLicense(userLicense) : null;
}

/// <summary>
/// Encrypts licence keys with the program's data protection keys.
/// </summary>
public class LicenseEncryptor(IDataProtectionProvider dataProtectionProvider)
{
    public string? Encrypt(string licenseKey) => dataProtectionProvider.CreateProtector(nameof(LicenseEncryptor)).Protect(licenseKey);
}
