using QuariTix.Toolbox.BaseStructures.DataTypes;

namespace QuariTix.Toolbox.PacketStructures.FieldBase
{
    // Interface for all field types such as field, field groups and array fields
    public abstract partial class FieldBaseClass : IField
    {
        #region Properties

        public string Name { get; set; }

        public int Index { get; set; }

        /// <summary>
        /// Defaults to FieldSize.Empty, which is 0 bytes. A null Size means variable size.
        /// </summary>
        public FieldSize Size { get; set; }

        /// <summary>
        /// Could be a <see cref="PacketStructure"/> or a <see cref="MessageStructure"/>.
        /// Marks where the current field was defined, which is used in the felid location
        /// calculation unit
        /// </summary>
        public IFieldBaseCollection Parent { get; set; }

        /// <summary>
        /// Used in conjunction with the Size property. This poses a limit to serialization. The field hold
        /// null Size when this flag is set to true and the Length has availabe for it.
        /// </summary>
        public virtual bool IsVariableSize => Size == null;

        public bool IsInFieldGroup { get; set; }

        public IField ParentFieldGroup { get; set; }

        public bool IsCollection { get; protected set; }

        /// <summary>
        /// Specifies how many of the fields in this field are in an array. Default to 1.
        /// Set to -1 if the field is of variant length, the packet length will be supplied aboloutly
        /// as the length in calculation 
        /// </summary>
        public int Length { get; set; }

        /// <summary>
        /// Length -1 is the only marker of a variable-length field.
        /// </summary>
        public bool IsVariableLength => Length == -1;

        public DataType DataType { get; set; }

        private object DefaultValue;

        /// <summary>
        /// Gets the total size of a given field/FieldArray/FieldGroup
        /// </summary>
        public virtual int TotalSize
        {
            get
            {
                // The null check on Size comes first, so a field that is both variable size and
                // variable length reports 0, not -1. Otherwise the result is Length times Size:
                // Length 3 of a 4-byte Size gives 12.
                if (Size == null)
                {
                    return 0;
                }
                if (IsVariableLength)
                {
                    return -1;
                }

                return Length * Size;
            }
        }

        public virtual object Default
        {
            get
            {
                return DefaultValue ?? DataType.Default;
            }
            set
            {
                DefaultValue = value;
            }
        }

        public ByteOrder ByteOrder { get; set; }

        #endregion Properties

        #region Construction/Deconstruction

        /// <summary>
        /// The defaults are one Byte element, a 0-byte size, and IsCollection true even for single
        /// fields.
        /// </summary>
        public FieldBaseClass(string name, ByteOrder payloadByteOrder)
        {
            Name = name;
            Size = FieldSize.Empty;
            Length = 1;
            DataType = DataType.Byte;
            ByteOrder = payloadByteOrder;
            IsCollection = true;
        }

        #endregion Construction/Deconstruction

        #region Methods

        /// <summary>
        /// The index is padded to two digits, e.g. "03 SingleField::Flags".
        /// </summary>
        public override string ToString() => $"{Index:00} {GetType().Name}::{Name}";

        /// <summary>
        /// Writes one value of this field into a new buffer of its bytes.
        /// </summary>
        public abstract Span<byte> Serialize(object value);

        /// <summary>
        /// Reads one value of this field from its bytes.
        /// </summary>
        public abstract object Deserialize(ReadOnlySpan<byte> bytes);

        public virtual bool Verify(IEnumerable<byte[]> packetContent, out object deserialized)
        {
            // Takes the chunk at this field's Index. ElementAt throws when there are fewer chunks.
            // The result is always true when Deserialize does not throw.
            deserialized = Deserialize(packetContent.ElementAt(Index));
            return true;
        }

        /// <summary>
        /// Enumerates all the ancestor/parent fields the current structures.
        /// </summary>
        /// <returns>An enumerable parent fields.</returns>
        public IEnumerable<IFieldBaseCollection> GetParents()
        {
            // Yields from the nearest parent up to the root and stops at the first null Parent. A
            // cycle of parents would never end.
            IFieldBaseCollection current = Parent;
            while (current != null)
            {
                yield return current;
                current = current.Parent;
            }
        }

        /// <summary>
        /// Recursively look for a structure with the given name starting from the given index (i.e. search space).
        /// </summary>
        /// <param name="name">Name of the structure to look for within the given index.
        /// Name comparison is always case sensitive.</param>
        /// <returns>A reference to the child structure with the given name, otherwise, a null reference.</returns>
        public static FieldBaseClass? FindChildByName(string name, IEnumerable<FieldBaseClass> structures)
        {
            // Searches level by level: every field at one depth is checked before nested
            // collections are flattened into the next level. The first level with a match wins.
            // SingleOrDefault throws when two fields at that level share the name. Returns null
            // when nothing matches.
            IEnumerable<FieldBaseClass>? collection = structures;
            FieldBaseClass? child = null;
            while (child == null && collection != null && collection.Any())
            {
                child = collection.SingleOrDefault(s => s.Name == name);
                collection = collection
                    .OfType<IFieldBaseCollection>()
                    .SelectMany(a => a);
            }

            return child;
        }

        #endregion Methods
    }
}
