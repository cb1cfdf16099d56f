/*
 * Converts between legacy XML text data and name/value pairs. Reading lazily parses the children
 * of the root element into camelCase names, skipping empty and overnight elements. Writing gathers
 * the dynamic properties, the related activity id and the notes, and turns their names into
 * PascalCase elements. It wraps these in a root named from the schema's prefix, the entity type
 * and "TextData". The writing path and the root name lookup share the static schema-to-prefix map.
 */
using Oblatix.CyveTor.Server.Resources;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Xml.Linq;
using Oblatix.CyveTor.Shared.Changes.Entities.Schema;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Server.LegacyTimelines;

public static class LegacyEntityTextDataHelper
{
    /// <summary>
    /// Only these four schemas can have text data written; any other schema name makes GetTextData
    /// return null.
    /// </summary>
    private static readonly Dictionary<string, string> TextDataRootPrefixBySchemaName = new()
    {
        { ChangeLogSchemas.Application.Type.Name, "Application" },
        { ChangeLogSchemas.Document.Type.Name, "Document" },
        { ChangeLogSchemas.ComputerUsage.Type.Name, "ComputerUsage" },
        { ChangeLogSchemas.Tag.Type.Name, "Tag" },
    };

    /// <summary>
    /// As an iterator, it parses only when the result is enumerated, so malformed XML throws at
    /// that point; null or empty input yields nothing.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, object>> GetValuesFromTextData(string? textData)
    {
        // Remove BOM.
        if (!string.IsNullOrEmpty(textData) && textData[0] == '\ufeff')
            textData = textData[1..];

        // Parse XML.
        var xmlRoot = string.IsNullOrEmpty(textData) ? null : XDocument.Parse(textData).Root;
        if (xmlRoot == null)
            yield break;

        // Get values.
        foreach (var xmlElement in xmlRoot.Elements())
        {
            // Only self-closing elements count as empty here: <Notes/> is skipped, while
            // <Notes></Notes> yields an empty string.
            if (xmlElement.IsEmpty)
                continue;

            var name = xmlElement.Name.LocalName;
            if (name == "IsOvernightActivity")
                continue;

            object value;
            // RelatedActivityId becomes an int when it parses, so "42" gives 42, while any other
            // text stays a string.
            if (name == "RelatedActivityId" && int.TryParse(xmlElement.Value, out var intValue))
            {
                value = intValue;
            }
            else
            {
                value = xmlElement.Value;
            }

            yield return new(name.ToCamelCase(), value);
        }
    }

    public static string? GetTextDataFromActivity(string schemaName, string entityTypeName, int? relatedActivityId, string? activityNotes, ExpandoObject? other)
    {
        return GetTextData(schemaName: schemaName, entityTypeName: entityTypeName, relatedActivityId: relatedActivityId, activityNotes: activityNotes, other: other);
    }

    public static string? GetTextDataFromGroup(string schemaName, string entityTypeName, ExpandoObject? other)
    {
        return GetTextData(schemaName: schemaName, entityTypeName: entityTypeName, relatedActivityId: null, activityNotes: null, other: other);
    }


    private static string? GetTextData(string schemaName, string entityTypeName, int? relatedActivityId, string? activityNotes, ExpandoObject? other)
    {
        if ((other == null || !other.Any())
            && relatedActivityId == null
            && activityNotes == null)
        {
            return null;
        }

        if (!TextDataRootPrefixBySchemaName.ContainsKey(schemaName))
            return null;


        // Dynamic properties come first, then RelatedActivityId and Notes, which sets the order of
        // the child elements.
        IEnumerable<KeyValuePair<string, object>> properties = other ?? Enumerable.Empty<KeyValuePair<string, object>>();
        if (relatedActivityId != null)
            properties = properties.Append(new("RelatedActivityId", relatedActivityId));
        if (activityNotes != null)
            properties = properties.Append(new("Notes", activityNotes));


        // A null value gives a self-closing element, which GetValuesFromTextData skips when
        // reading it back.
        var xmlElements = properties
            .Select(x => new XElement(x.Key.ToPascalCase(), x.Value))
            .ToArray();

        if (!xmlElements.Any())
            return null;

        // For example, a schema mapped to "Application" with entity type "Activity" gives the root
        // ApplicationActivityTextData.
        var root = GetTextDataRootName(schemaName, entityTypeName);
        return new XElement(root, xmlElements).ToString(SaveOptions.DisableFormatting);
    }

    private static XName GetTextDataRootName(string schemaName, string entityTypeName)
    {
        var prefix = LegacyEntityTextDataHelper.TextDataRootPrefixBySchemaName.GetValueOrDefault(schemaName)
            ?? throw new InvalidOperationException("Unknown text data schema name: " + schemaName);

        return prefix + entityTypeName + "TextData";
    }
}
