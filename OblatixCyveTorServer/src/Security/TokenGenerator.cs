using System.Security.Cryptography;

namespace Oblatix.CyveTor.Server.Security;

public class TokenGenerator
{
    /// <summary>
    /// 32 random bytes as hex text.
    /// </summary>
    public string Generate() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
}
