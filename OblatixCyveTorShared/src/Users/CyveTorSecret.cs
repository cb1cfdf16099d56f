using System.Security.Cryptography;
using System.Text;

namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// The one scheme for the secrets stored with a user (device token, cookie, lock and reset secrets):
/// the SHA-256 hash of the secret. A stored hash compares equal to the plain secret it was made from.
/// </summary>
public readonly record struct CyveTorSecret(string Hash)
{
    public static string Token(string secret) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));

    public static CyveTorSecret Create(string hash) => new(hash);

    public static bool operator ==(CyveTorSecret stored, string? secret) => secret != null && stored.Hash == Token(secret);

    public static bool operator !=(CyveTorSecret stored, string? secret) => !(stored == secret);
}

public static class CyveTorSecretExtensions
{
    public static string ToSecretHash(this string secret) => CyveTorSecret.Token(secret);
}
