// Stand-ins for the helpers through which the licence code reads its hidden strings and numbers.
// They hand back neutral placeholders (the id as text, zero, an empty result), never the hidden
// values: no key can be made or read with them.

internal static class ProtectedStrings
{
    public static string Get(int id) => id.ToString();
}

internal static class ProtectedNumbers
{
    public static int Get(int id) => 0;
}

internal static class bxu
{
    internal static string vkt(int id) => id.ToString();
}

internal static class KeyNormalizer
{
    internal static string tid(string identifier) => identifier;
}

internal static class KeyBytes
{
    internal static byte[] tjj(string part) => [];
}
