/*
 * Implements integer data types on top of the generic math interfaces. The non-generic base
 * records signedness, and the generic subclass fills Zero, One, Default and the value range from
 * T's static members, stored boxed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace QuariTix.Toolbox.BaseStructures.DataTypes
{
    public abstract class DataTypeInteger : DataTypeNumeric
    {
        #region Properties
        public bool IsSigned { get; }

        public abstract object One { get; }
        public abstract object Zero { get; }
        #endregion
        #region Constructors
        private protected DataTypeInteger(Type baseType, IEnumerable<string> names) : base(baseType, names) 
        {
            // Signedness is read from the generic interfaces the base type implements: int
            // implements ISignedNumber<int>, while uint does not.
            var interfaces = baseType.GetInterfaces().Where(i => i.IsGenericType).Select(i => i.GetGenericTypeDefinition());
            IsSigned = interfaces.Contains(typeof(ISignedNumber<>));
        }
        #endregion
    }
    public partial class DataTypeInteger<T> : DataTypeInteger where T : IBinaryInteger<T>, IMinMaxValue<T>, IEquatable<T>
    {
        #region Properties
        public override object Default { get; }

        public override object One { get; }
        public override object Zero { get; }

        public override IComparable MinimumValue { get; }
        public override IComparable MaximumValue { get; }
        #endregion
        #region Constructors
        internal DataTypeInteger(IEnumerable<string> names) : base(typeof(T), names)
        {
            // Default and Zero refer to the same boxed object.
            Default = Zero = T.Zero;
            One = T.One;
            MinimumValue = T.MinValue;
            MaximumValue = T.MaxValue;
        }
        #endregion
        #region Methods
        /// <summary>
        /// Only boxed values of exactly T count: an int 5 and a long 5 are unequal, and a null on
        /// either side gives false.
        /// </summary>
        public override bool CompareEquality(object value1, object value2)
            => value1 is T && value2 is T && ((T)value1).Equals((T)value2);
        #endregion
    }
}
