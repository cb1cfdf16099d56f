namespace Oblatix.CyveTor.Shared.DocumentDb;

/// <summary>
/// Which documents of a type to read or delete; each filter that is set narrows the result.
/// </summary>
public record DocumentQuery(string[]? Ids = null, string? Owner = null, string? Timestamp = null)
{
    public static readonly DocumentQuery All = new();

    public DocumentQuery WithIds(params string[] ids) => this with { Ids = ids };

    public DocumentQuery WithOwner(string owner) => this with { Owner = owner };

    public DocumentQuery WithTimestamp(string timestamp) => this with { Timestamp = timestamp };
}

/// <summary>
/// The stored columns of a document that its content does not hold.
/// </summary>
public record DocumentMetadata(string Id, string? Owner, string Timestamp);

/// <summary>
/// A store of documents that registers its document mapping with <see cref="SqlCoreDocumentDatabase" /> at start.
/// </summary>
public interface IDocumentDatabase
{
    void Configure();
}
