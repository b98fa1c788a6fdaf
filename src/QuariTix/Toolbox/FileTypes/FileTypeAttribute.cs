/*
 * Attaches a display name to a file type class, as XmlFile does.
 */
namespace QuariTix.Toolbox.FileTypes;

[AttributeUsage(AttributeTargets.Class)]
public class FileTypeAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}
