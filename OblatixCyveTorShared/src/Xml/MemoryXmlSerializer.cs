using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Oblatix.CyveTor.Shared.Xml;

/// <summary>
/// XmlSerializer output as the text of its UTF-8 bytes, so it starts with the byte order mark.
/// Nil elements (values not set) are left out.
/// </summary>
public class MemoryXmlSerializer<T>
{
    private static readonly XmlSerializer Serializer = new(typeof(T));
    private static readonly XName Nil = XName.Get("nil", XmlSchema.InstanceNamespace);

    public string Serialize(T value, bool omitXmlDeclaration, bool indent, bool omitNamespaces)
    {
        var document = new XDocument();
        using (var writer = document.CreateWriter())
        {
            Serializer.Serialize(writer, value);
        }

        document.Descendants().Where(e => (bool?)e.Attribute(Nil) == true).Remove();
        if (omitNamespaces)
        {
            document.Root!.Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
        }

        using var stream = new MemoryStream();
        using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { OmitXmlDeclaration = omitXmlDeclaration, Indent = indent }))
        {
            document.Save(writer);
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }
}
