/*
 * A fixed field size: the number given at construction is stored once and returned by Value, and
 * Copy makes a new instance with that number, except that Empty is returned as itself.
 */
using QuariTix.Toolbox.PacketStructures.Metrics;

namespace QuariTix.Toolbox.PacketStructures.FieldBase
{
    public sealed class SizeAbsolute : FieldSize
    {
        /// <summary>
        /// Set only in the constructor, so a copy always reports the same Value as its source.
        /// </summary>
        private readonly int AbsoluteValue;

        public override int Value => AbsoluteValue;

        public SizeAbsolute(int size)
        {
            AbsoluteValue = size;
        }

        public SizeAbsolute(int size, IEnumerable<FieldBaseClass> shareholders) : this(size)
        {
        }

        public override FieldSize Copy()
        {
            // Empty is returned itself, so reference comparisons against Empty still hold after a
            // copy.
            if (this == Empty)
                return this;
            else
                return new SizeAbsolute(Value);
        }
    }
}
