using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Oblatix.CyveTor.Shared.DocumentDb;

public static class DocumentConfiguration
{
    public static DocumentConfiguration<T> Create<T>() => new();
}

/// <summary>
/// How a document class maps to the Documents table: its type name, the id, owner and timestamp
/// computed from it, the members kept out of the JSON content, and how read metadata is put back.
/// </summary>
public class DocumentConfiguration<T>
{
    private readonly HashSet<string> _notSerialized = [];
    private JsonSerializerOptions? _serializerOptions;

    internal string DocumentType { get; private set; } = typeof(T).Name;

    /// <summary>
    /// Without SetComputedId, this throws on the first write rather than when the type is
    /// configured.
    /// </summary>
    internal Func<T, string> GetId { get; private set; } = _ => throw new InvalidOperationException($"{typeof(T).Name} has no computed id");

    internal Func<T, string?> GetOwner { get; private set; } = _ => null;

    internal Func<T, string?> GetTimestamp { get; private set; } = _ => null;

    internal Func<string, string> NextTimestamp { get; private set; } = t => RandomSequence.Parse(t)!.Next().Format();

    /// <summary>
    /// By default this is the current time, taken when the row is written.
    /// </summary>
    internal Func<T, DateTime> GetUpdatedUtcTime { get; private set; } = _ => DateTime.UtcNow;

    internal Func<T, DocumentMetadata, T> UpdateMetadata { get; private set; } = (document, _) => document;

    /// <summary>
    /// The options are built once on first use and their type info is cached with them. Configure
    /// everything before the first read or write.
    /// </summary>
    internal JsonSerializerOptions SerializerOptions => _serializerOptions ??= new JsonSerializerOptions(DynamicSettings.JsonOptions)
    {
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { LeaveOutNotSerialized } },
    };

    public DocumentConfiguration<T> SetDocumentType(string documentType)
    {
        DocumentType = documentType;
        return this;
    }

    public DocumentConfiguration<T> SetComputedId(Func<T, string> getId)
    {
        GetId = getId;
        return this;
    }

    public DocumentConfiguration<T> SetComputedOwner(Func<T, string?> getOwner)
    {
        GetOwner = getOwner;
        return this;
    }

    public DocumentConfiguration<T> SetComputedTimestamp(Func<T, string?> getTimestamp, Func<string, string> nextTimestamp)
    {
        GetTimestamp = getTimestamp;
        NextTimestamp = nextTimestamp;
        return this;
    }

    public DocumentConfiguration<T> SetUpdatedUtcTime(Expression<Func<T, DateTime>> getUpdatedUtcTime, bool excludeFromSerializedContent)
    {
        GetUpdatedUtcTime = getUpdatedUtcTime.Compile();
        // An excluded member is left out of the content, and the metadata read back holds no
        // update time.
        return excludeFromSerializedContent ? DoNotSerialize(getUpdatedUtcTime) : this;
    }

    public DocumentConfiguration<T> DoNotSerialize<TMember>(Expression<Func<T, TMember>> member)
    {
        // Only a plain member access such as d => d.Scope is accepted. Anything else throws on the
        // cast.
        _notSerialized.Add(((MemberExpression)member.Body).Member.Name);
        return this;
    }

    public DocumentConfiguration<T> SetUpdateDocumentMetadata(Func<T, DocumentMetadata, T> updateMetadata)
    {
        UpdateMetadata = updateMetadata;
        return this;
    }

    /// <summary>
    /// Members left out of the content come back through the metadata, so none is required on read.
    /// </summary>
    private void LeaveOutNotSerialized(JsonTypeInfo typeInfo)
    {
        // Only the document class itself is changed; nested types are serialized as usual.
        if (typeInfo.Type != typeof(T))
        {
            return;
        }

        foreach (var property in typeInfo.Properties)
        {
            property.IsRequired = false;
            if (property.AttributeProvider is MemberInfo member && _notSerialized.Contains(member.Name))
            {
                property.ShouldSerialize = (_, _) => false;
            }
        }
    }
}
