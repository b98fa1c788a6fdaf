/*
 * Settable members shared by single fields, arrays and field groups: name, position, size, repeat
 * length, data type, byte order and the links to parent collection and group.
 */
using QuariTix.Toolbox.BaseStructures.DataTypes;

namespace QuariTix.Toolbox.PacketStructures.FieldBase
{
    public interface IField
    {
        public string Name { get; set; }

        public int Index { get; set; }

        public FieldSize Size { get; set; }

        public IFieldBaseCollection Parent { get; set; }

        public bool IsInFieldGroup { get; set; }

        public IField ParentFieldGroup { get; set; }

        public int Length { get; set; }

        public DataType DataType { get; set; }

        public ByteOrder ByteOrder { get; set; }
    }
}
