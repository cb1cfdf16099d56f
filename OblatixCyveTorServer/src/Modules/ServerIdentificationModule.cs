/*
 * Checks a license key against a caller's identifier and registers the license services with
 * Autofac. CheckLicense looks up a stored record for the key, and KeyParts splits the record's
 * value into a code, an expiry offset and an optional seat count. A status is returned only when
 * that code equals the normalized, padded identifier. ServiceRegistrationModule registers each
 * license service as one shared instance, and Paths holds static product and folder strings that
 * start empty.
 */
namespace Oblatix.CyveTor.Server.Modules;

using System;

using Autofac;

using Oblatix.CyveTor.Server.Licensing;
using Oblatix.CyveTor.Shared.AppSettings;

internal sealed class LicenseChecker(LicenseRepository repository, GlobalAppSettings settings) : ILicenseChecker
{
    private readonly LicenseRepository repository = repository;

    private readonly GlobalAppSettings settings = settings;

    private readonly string licenseName = ProtectedStrings.Get(16911);

    /// <summary>
    /// Returns null when no record exists or when the code part differs from the identifier.
    /// Otherwise the status carries whether the key has expired, the expiry date, the seat count
    /// and a hash of the key passed in.
    /// </summary>
    public LicenseStatus CheckLicense(string identifier, string licenseKey)
    {
        // The current date is read from the settings snapshot, not from DateTime, so expiry is
        // judged against the configured date.
        var today = this.settings.GetSnapshot(null, ProtectedNumbers.Get(0) != 0).Get<DateOnly>(ProtectedStrings.Get(20156));
        LicenseRecord? record = this.repository.tgy(this.licenseName, licenseKey);

        if (record == null)
        {
            return null;
        }

        KeyParts parts = new(record.vpz);
        // The identifier is normalized and then left-padded to the code's fixed width, so a short
        // identifier can still match.
        bool matches = parts.Code == KeyNormalizer.tid(identifier).PadLeft(ProtectedNumbers.Get(20), (char)ProtectedNumbers.Get(21));

        if (!matches)
        {
            return null;
        }

        // Expiry uses a strict less-than, so a key whose expiry date is today still counts as not
        // expired.
        return new LicenseStatus(parts.ExpiryDate < today, parts.ExpiryDate, parts.Seats, LicenseKeyHashGenerator.GenerateHash(licenseKey));
    }

    private class KeyParts
    {
        private readonly string code;

        private readonly DateOnly expiryDate;

        private readonly int? seats;

        public string Code => this.code;

        public DateOnly ExpiryDate => this.expiryDate;

        public int? Seats => this.seats;

        /// <summary>
        /// The key is cut into fixed-width pieces: the code first, then a segment whose decoded
        /// value is a day count added to a fixed base date. Seats are parsed only when the key has
        /// one exact length; any other length leaves Seats null.
        /// </summary>
        public KeyParts(string key)
        {
            this.code = key.Substring(ProtectedNumbers.Get(0), ProtectedNumbers.Get(20));
            this.expiryDate = new DateOnly(ProtectedNumbers.Get(22), ProtectedNumbers.Get(2), ProtectedNumbers.Get(2)).AddDays(ParseDays(key.Substring(ProtectedNumbers.Get(20), ProtectedNumbers.Get(20))));
            this.seats = key.Length != ProtectedNumbers.Get(23) ? null : new int?(ParseSeats(key.Substring(ProtectedNumbers.Get(24), ProtectedNumbers.Get(19))));
        }

        private static int ParseDays(string part)
        {
            var bytes = KeyBytes.tjj(part);
            // The decoded bytes are combined as digits of one positional number, most significant
            // first, with the same multiplier applied at each step.
            return (bytes[ProtectedNumbers.Get(0)] * ProtectedNumbers.Get(3) * ProtectedNumbers.Get(3)) + (bytes[ProtectedNumbers.Get(2)] * ProtectedNumbers.Get(3)) + bytes[ProtectedNumbers.Get(18)];
        }

        private static int ParseSeats(string part)
        {
            var bytes = KeyBytes.tjj(part);
            return (bytes[ProtectedNumbers.Get(0)] * ProtectedNumbers.Get(3) * ProtectedNumbers.Get(3) * ProtectedNumbers.Get(3)) + (bytes[ProtectedNumbers.Get(2)] * ProtectedNumbers.Get(3) * ProtectedNumbers.Get(3)) + (bytes[ProtectedNumbers.Get(18)] * ProtectedNumbers.Get(3)) + bytes[ProtectedNumbers.Get(20)];
        }
    }
}

internal sealed class ServiceRegistrationModule : Module
{
    /// <summary>
    /// SingleInstance makes every resolve return the same object, so any state these services hold
    /// is shared by all consumers.
    /// </summary>
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<LicenseRepository>().SingleInstance();
        builder.RegisterType<LicenseChecker>().As<ILicenseChecker>().SingleInstance();
        builder.RegisterType<LicenseDataProvider>().SingleInstance();
        builder.RegisterType<LicenseReader>().AsSelf().As<ILicenseHandler>().SingleInstance();
        builder.RegisterType<LicenseWriter>().AsSelf().As<ILicenseUpdater>().SingleInstance();
        builder.RegisterType<LicenseEncryptor>().SingleInstance();
    }
}

/// <summary>
/// These are public mutable statics, so code that reads them before anything assigns a value gets
/// empty strings.
/// </summary>
internal static class Paths
{
    public static string ProductName = string.Empty;
    public static string ProductVersion = string.Empty;
    public static string DataFolder = string.Empty;
    public static string LogFolder = string.Empty;
    public static string CacheFolder = string.Empty;
    public static string TempFolder = string.Empty;
    public static string BackupFolder = string.Empty;
}
