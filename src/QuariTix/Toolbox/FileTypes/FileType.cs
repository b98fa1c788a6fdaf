/*
 * Finds, on first use of the class, each concrete exported FileType subclass in the assemblies
 * loaded at that moment, except FileTypeCustom, and instantiates it once to record its extensions.
 * CreateInstance(string) maps an extension to a new instance of the one type claiming it. Validate
 * checks a path's extension, then optionally hands the opened file to the subclass's
 * ValidateFileFormat.
 */
using QuariTix.Toolbox.Extensions;

namespace QuariTix.Toolbox.FileTypes;

public abstract class FileType
{
    private static readonly IReadOnlyCollection<Type> _fileTypes
        = AppDomain.CurrentDomain.GetAssemblies()
        .SelectMany(static domainAssembly => domainAssembly.GetExportedTypes(), static (domainAssembly, assemblyType) => (domainAssembly, assemblyType))
        .Where(static t => typeof(FileType).IsAssignableFrom(t.assemblyType) && !t.assemblyType.IsAbstract && t.assemblyType != typeof(FileTypeCustom))
        .Select(static t => t.assemblyType)
        .ToList();

    /// <summary>
    /// Relies on _fileTypes being declared above it, since static fields initialize in text order;
    /// every discovered type needs a public parameterless constructor.
    /// </summary>
    private static readonly IDictionary<Type, HashSet<string>> _fileExtensions
        = _fileTypes
        .Select(static fileType => (fileType, instance: CreateInstance(fileType)))
        .Where(static pair => pair.instance is not null)
        .ToDictionary(static pair => pair.fileType, static pair => new HashSet<string>(pair.instance!.SupportedExtensions));

    public abstract string Extension { get; }
    public abstract IEnumerable<string> SupportedExtensions { get; }

    public static readonly FileType XML = new MarkupFiles.XmlFile();
    public static readonly FileType JSON = new MarkupFiles.JsonFile();



    private static FileType CreateInstance(Type fileType) => (FileType)Activator.CreateInstance(fileType)!;

    /// <summary>
    /// Matching is exact and case-sensitive: ".xml" yields a new XmlFile while ".XML" yields null,
    /// and two types claiming one extension throw.
    /// </summary>
    public static FileType? CreateInstance(string extension)
    {
        IEnumerable<Type> matchingTypes
            = _fileExtensions
            .Where(pair => pair.Value.Contains(extension))
            .Select(static pair => pair.Key);

        if (!matchingTypes.Any())
            return null;

        if (matchingTypes.Skip(1).Any())
            throw new InvalidOperationException();

        return CreateInstance(matchingTypes.First());
    }

    public static FileType CreateInstanceCustom(string extension, Func<FileStream, bool> formatValidator)
        => new FileTypeCustom(extension, formatValidator);



    public bool Validate(string filePath, bool validateContents = true)
    {
        if (filePath is null)
            throw new ArgumentNullException(nameof(filePath));

        // Path.GetExtension keeps the dot, so "a/data.XML" gives ".XML", which matches ".xml"
        // ignoring case; a path without an extension gives an empty string and fails.
        string fileExtension = Path.GetExtension(filePath);

        if (!SupportedExtensions.Any(ext => fileExtension.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
            return false;

        if (validateContents)
        {
            using FileStream fileStream = File.OpenRead(filePath);

            if (!ValidateFileFormat(fileStream))
                return false;
        }

        return true;
    }



    protected abstract bool ValidateFileFormat(FileStream stream);
}
