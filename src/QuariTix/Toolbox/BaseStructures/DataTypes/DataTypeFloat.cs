/*
 * Describes floating-point data types: a non-generic base that groups them for lookup, and a
 * generic subclass that takes its default and its limits from the static numeric members of T,
 * stored as boxed objects.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Numerics;
using static QuariTix.Toolbox.BaseStructures.DataTypes.DataType;

namespace QuariTix.Toolbox.BaseStructures.DataTypes
{
    /// <summary>
    /// Registration files instances of this class into the list that GetFloatingPointType searches.
    /// </summary>
    public abstract class DataTypeFloat : DataTypeNumeric
    {
        #region Constructors
        /// <summary>
        /// private protected limits subclasses to this assembly.
        /// </summary>
        private protected DataTypeFloat(Type baseType, IEnumerable<string> names) : base(baseType, names) { }
        #endregion
    }

    public partial class DataTypeFloat<T> : DataTypeFloat where T : IFloatingPoint<T>, IMinMaxValue<T>
    {
        #region Properties
        public override object Default { get; }

        public override IComparable MinimumValue { get; }

        public override IComparable MaximumValue { get; }

        #endregion
        #region Constructors
        internal DataTypeFloat(IEnumerable<string> names) : base(typeof(T), names)
        {
            Default = T.Zero;
            // For float and double, MinValue is the most negative finite value, such as about
            // -3.4e38 for float, not the smallest positive one.
            MinimumValue = T.MinValue;
            MaximumValue = T.MaxValue;
        }
        #endregion
    }
}
