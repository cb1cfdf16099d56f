using Microsoft.AspNetCore.Identity;

namespace Oblatix.CyveTor.Server.Security;

/// <summary>
/// Salted, slow password hashes (PBKDF2, as ASP.NET Core Identity makes them).
/// </summary>
public class PasswordHasher
{
    private readonly PasswordHasher<object> _hasher = new();

    public string HashPassword(string password) => _hasher.HashPassword(null!, password);

    public bool VerifyPassword(string hashedPassword, string password) =>
        _hasher.VerifyHashedPassword(null!, hashedPassword, password) != PasswordVerificationResult.Failed;
}
