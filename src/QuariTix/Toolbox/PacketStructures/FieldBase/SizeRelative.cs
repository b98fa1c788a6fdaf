/*
 * Size taken from another field, given directly or as a name reference; Value reads the target's
 * Size once Realize has set FieldBase.
 */
using QuariTix.Toolbox.PacketStructures.Metrics;

namespace QuariTix.Toolbox.PacketStructures.FieldBase
{
    public sealed class SizeRelative : FieldSize
    {
        /// <summary>
        /// The referenced field's size. It throws NullReferenceException until FieldBase is set.
        /// </summary>
        public override int Value => FieldBase.Size;

        /// <summary>
        /// Used only by Copy, whose object initializer sets both inherited fields.
        /// </summary>
        private SizeRelative()
        {
        }

        public SizeRelative(FieldBaseClass fieldBase)
        {
            FieldBase = fieldBase;
        }

        public SizeRelative(StructureRef reference)
        {
            Reference = reference;
        }

        /// <summary>
        /// The copy shares the same FieldBase and Reference objects, so both instances resolve to
        /// the same target field.
        /// </summary>
        public override FieldSize Copy()
        {
            return new SizeRelative
            {
                FieldBase = FieldBase,
                Reference = Reference,
            };
        }
    }
}
