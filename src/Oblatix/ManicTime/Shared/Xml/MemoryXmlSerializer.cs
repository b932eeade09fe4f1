/*
 * Turns a value of T into an XML string by writing it through an XmlWriter into a memory stream
 * and decoding the bytes as UTF-8. The caller chooses whether to drop the declaration, whether to
 * indent, and whether to drop namespace declarations.
 */
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Oblatix.ManicTime.Shared.Xml;

/// <summary>Serializes to a UTF-8 XML string in memory.</summary>
public class MemoryXmlSerializer<T>
{
    private readonly XmlSerializer _serializer = new(typeof(T));

    public string Serialize(T value, bool omitXmlDeclaration, bool indent, bool omitNamespaces)
    {
        using var stream = new MemoryStream();
        // UTF8Encoding(false) writes no byte order mark, so the decoded string has no leading BOM
        // character. The writer's using block closes before ToArray, which flushes its output into
        // the stream.
        using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), OmitXmlDeclaration = omitXmlDeclaration, Indent = indent }))
        {
            _serializer.Serialize(writer, value, omitNamespaces ? new XmlSerializerNamespaces([XmlQualifiedName.Empty]) : null);
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }
}
