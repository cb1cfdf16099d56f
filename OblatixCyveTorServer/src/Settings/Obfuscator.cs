using System.Text;

namespace Oblatix.CyveTor.Server.Settings;

/// <summary>
/// Keeps a stored secret from being read at a glance; it is no encryption.
/// </summary>
public static class Obfuscator
{
    private static readonly byte[] Mask = Encoding.UTF8.GetBytes("CyveTor.Obfuscator");

    public static string Obfuscate(string value) => Convert.ToBase64String(Xor(Encoding.UTF8.GetBytes(value)));

    public static string Deobfuscate(string value) => Encoding.UTF8.GetString(Xor(Convert.FromBase64String(value)));

    private static byte[] Xor(byte[] bytes) => bytes.Select((b, i) => (byte)(b ^ Mask[i % Mask.Length])).ToArray();
}
