/*
 * Defines the license value types. CyveTorLicense converts between a stored license string and its
 * type, key and passphrase. KeyHashWithLicense carries a trial flag, an optional expiry date, a
 * user count and a label.
 */
using System;

namespace Oblatix.CyveTor.Server.Licensing;

internal record KeyHashWithLicense(bool IsTrial, DateOnly? ValidUntil, int? UserCount, string? Label);

internal record CyveTorLicense(LicenseType LicenseType, string? Key, string? Passphrase)
{
    /// <summary>
    /// Replaces the positional Key with a trimmed copy, so " AB12 " is stored and encoded as
    /// "AB12"; Passphrase works the same way.
    /// </summary>
    public string? Key { get; } = Key?.Trim();

    public string? Passphrase { get; } = Passphrase?.Trim();

    public static CyveTorLicense FromKey(string? key, string? passphrase) =>
        new(LicenseType.LicenseKey, key, passphrase);

    public string Encode()
    {
        if (LicenseType == LicenseType.DeveloperLicense)
        {
            return "";
        }

        // A key license is encoded only when both the key and the passphrase are non-empty;
        // otherwise the result is an empty string.
        if (LicenseType == LicenseType.LicenseKey
            && !string.IsNullOrEmpty(Key)
            && !string.IsNullOrEmpty(Passphrase))
        {
            return Key + "" + Passphrase;
        }

        return string.Empty;
    }

    public static CyveTorLicense? Decode(string? license)
    {
        // Null, empty or whitespace-only input means there is no license.
        if (string.IsNullOrWhiteSpace(license))
        {
            return null;
        }

        if (license == "")
        {
            return new CyveTorLicense(LicenseType.DeveloperLicense, null, null);
        }

        var parts = license.Split("", StringSplitOptions.None);
        return new CyveTorLicense(LicenseType.LicenseKey, parts[0], parts[1]);
    }

    public static readonly CyveTorLicense DeveloperLicense = new(LicenseType.DeveloperLicense, null, null);
}
