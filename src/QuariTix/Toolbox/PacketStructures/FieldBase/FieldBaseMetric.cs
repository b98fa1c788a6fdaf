using QuariTix.Toolbox.PacketStructures.Metrics;

namespace QuariTix.Toolbox.PacketStructures.FieldBase
{
    /// <summary>
    /// Base class for sizes and offsets that may point at another field, either by a name still to
    /// be resolved (Reference) or directly (FieldBase).
    /// </summary>
    public abstract class FieldBaseMetric
    {
        public StructureRef Reference;

        public FieldBaseClass FieldBase;

        /// <summary>
        /// Returns true if the expression holds at least one isVirtual structure
        /// (i.e. a structure with no explicit value). Otherwise, false.
        /// </summary>
        public bool IsVirtual => Reference != null;

        public bool IsRelative => Reference != null || FieldBase != null;

        /// <summary>
        /// On success it sets FieldBase and clears Reference, so IsVirtual turns false and later
        /// calls do nothing. When the name is not found it throws and leaves both fields unchanged.
        /// </summary>
        public virtual void Realize(IFieldBaseCollection collection)
        {
            if (IsVirtual)
            {
                var fieldref = FieldBaseClass.FindChildByName(Reference.Name, collection);
                if (fieldref != null)
                {
                    FieldBase = fieldref;
                    Reference = null;
                }
                else
                {
                    throw new InvalidOperationException($"Given reference to {Reference.Name} cannot be found.");
                }
            }
        }
    }
}
