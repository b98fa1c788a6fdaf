/*
 * Identifies JSON files by the ".json" extension and checks their content by parsing the whole
 * stream, so malformed JSON is reported as false.
 */
using System.Text.Json;

using QuariTix.Toolbox.Extensions;

namespace QuariTix.Toolbox.FileTypes.MarkupFiles;

[FileType("JSON File")]
public sealed class JsonFile : FileType
{
    public override string Extension => ".json";
    /// <summary>
    /// There is a single entry, so CreateInstance(".json") resolves to this type unless another
    /// registered type also lists ".json", in which case it throws.
    /// </summary>
    public override IEnumerable<string> SupportedExtensions => Extension.Yield();



    protected override bool ValidateFileFormat(FileStream stream)
    {
        try
        {
            // Only JsonException maps to false. I/O errors propagate to the caller.
            JsonDocument.Parse(stream).Dispose();
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
