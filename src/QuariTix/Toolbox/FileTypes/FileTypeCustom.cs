/*
 * Pairs one caller-given extension with a delegate that judges file contents; discovery skips it,
 * since it has no parameterless constructor.
 */
using QuariTix.Toolbox.Extensions;

namespace QuariTix.Toolbox.FileTypes;

public sealed class FileTypeCustom : FileType
{
    private readonly Func<FileStream, bool> _formatValidator;

    public override string Extension { get; }
    public override IEnumerable<string> SupportedExtensions => Extension.Yield();



    public FileTypeCustom(string extension, Func<FileStream, bool> formatValidator)
    {
        // Arguments go unchecked, so a null validator fails only during content validation.
        _formatValidator = formatValidator;
        Extension = extension;
    }



    protected override bool ValidateFileFormat(FileStream stream) => _formatValidator(stream);
}
