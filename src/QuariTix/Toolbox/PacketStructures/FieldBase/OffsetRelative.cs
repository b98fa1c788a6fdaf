/*
 * Offset taken from another field's Index, given either directly or as a name reference that
 * Realize later swaps for the field.
 */
using System;

namespace QuariTix.Toolbox.PacketStructures.FieldBase
{
    public sealed class OffsetRelative : FieldBaseOffset
    {
        public override int Value => FieldBase.Index;

        public OffsetRelative(FieldBaseClass structure)
        {
            FieldBase = structure;
        }

        public OffsetRelative(Metrics.StructureRef reference)
        {
            Reference = reference;
        }
    }
}
