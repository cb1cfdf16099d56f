using Oblatix.CyveTor.Server.Licensing;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server;

public enum LicenseTypeEnum
{
    Trial,
    License,
}

/// <summary>
/// The licence as chosen: a trial, or a licence name with its key.
/// </summary>
public record LicenseInfo(LicenseTypeEnum LicenseType, string? Name, string? Key)
{
    public static readonly LicenseInfo Trial = new(LicenseTypeEnum.Trial, null, null);

    public static LicenseInfo License(string name, string key) => new(LicenseTypeEnum.License, name, key);
}

public record LicenseProperties(int? Quantity, DateOnly? FreeUpgradeExpirationDate, string? LicenseKeyHash);

public interface ILicense
{
    LicenseInfo Info { get; }

    LicenseProperties Properties { get; }
}

internal record StoredLicense(LicenseInfo Info, LicenseProperties Properties) : ILicense;

/// <summary>
/// A key record of the licence store, as <see cref="Modules.LicenseChecker" /> reads it.
/// </summary>
public record LicenseRecord(string vpz);

public record LicenseStatus(bool Expired, DateOnly ExpiryDate, int? Seats, string KeyHash);

public interface ILicenseChecker
{
    LicenseStatus CheckLicense(string identifier, string licenseKey);
}

public interface ILicenseUpdater
{
    Task UpdateLicenseAsync(LicenseInfo licenseInfo, CancellationToken cancellationToken = default);
}

/// <summary>
/// The stored licence (global settings) and the store of licence key records. No key record can be
/// had here: every lookup finds none, so no key is valid.
/// </summary>
public class LicenseRepository
{
    private const string LicenseKey = "license";

    private readonly GlobalAppSettings _settings;
    private readonly Lazy<ILicenseChecker> _licenseChecker;

    public LicenseRepository(GlobalAppSettings settings, Lazy<ILicenseChecker> licenseChecker)
    {
        _settings = settings;
        _licenseChecker = licenseChecker;
    }

    internal LicenseRecord? tgy(string licenseName, string licenseKey) => null;

    /// <summary>
    /// The stored trial, or the stored licence while its key is valid; otherwise null.
    /// </summary>
    public ILicense? GetLicense()
    {
        var info = _settings.GetSnapshotForGlobalScope().Get<LicenseInfo>(LicenseKey);
        if (info == null)
        {
            return null;
        }

        if (info.LicenseType == LicenseTypeEnum.Trial)
        {
            return new StoredLicense(info, new LicenseProperties(null, null, null));
        }

        var status = _licenseChecker.Value.CheckLicense(info.Name ?? "", info.Key ?? "");
        return status == null || status.Expired
            ? null
            : new StoredLicense(info, new LicenseProperties(status.Seats, status.ExpiryDate, status.KeyHash));
    }

    public async Task SaveAsync(LicenseInfo licenseInfo, CancellationToken cancellationToken)
    {
        using var updater = await _settings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        updater.Update(LicenseKey, licenseInfo);
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
