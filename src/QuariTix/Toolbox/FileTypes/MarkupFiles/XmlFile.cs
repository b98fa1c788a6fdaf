/*
 * Uses the extension .xml and accepts contents only if they parse as a well-formed XML document.
 */
using QuariTix.Toolbox.Extensions;

using System.Xml;
using System.Xml.Linq;

namespace QuariTix.Toolbox.FileTypes.MarkupFiles;

[FileType("XML File")]
public sealed class XmlFile : FileType
{
    public override string Extension => ".xml";
    public override IEnumerable<string> SupportedExtensions => Extension.Yield();



    protected override bool ValidateFileFormat(FileStream stream)
    {
        // Document conformance demands a single root, so two top-level elements fail.
        XmlReaderSettings readerSettings = new()
        {
            IgnoreComments = true,
            ConformanceLevel = ConformanceLevel.Document,
            Async = false
        };

        // Any exception, whether malformed markup or a read error, becomes false.
        try
        {
            using XmlReader reader = XmlReader.Create(stream, readerSettings);
            _ = XDocument.Load(reader);
        }
        catch
        {
            return false;
        }

        return true;
    }
}
