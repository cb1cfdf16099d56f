using System.Security.Cryptography;
using System.Text;

namespace Oblatix.CyveTor.Shared.Reporting;

public static class ReportHelper
{
    /// <summary>
    /// A short stable hash of a group key, as icons and common groups are looked up by.
    /// </summary>
    public static string CreateKeyHash(string key) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key.ToLowerInvariant())))[..16];
}

/// <summary>
/// The group type whose groups a timeline of the schema holds.
/// </summary>
public static class ReportGroupTypeMap
{
    public static ReportGroupType GetGroupType(string schemaName) => schemaName switch
    {
        "CyveTor/Documents" => ReportGroupType.Document,
        "CyveTor/Tags" => ReportGroupType.Tag,
        _ => ReportGroupType.Application,
    };
}
