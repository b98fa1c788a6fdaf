/*
 * Registers DateTime as a data type. Default is an expression-bodied property, so each read
 * returns the current local time rather than a fixed value.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace QuariTix.Toolbox.BaseStructures.DataTypes
{
    public sealed class DataTypeDateTime : DataType
    {
        #region Properties
        public override object Default => DateTime.Now;

        public override BinarySerializer SerializerLittleEndian { get; }
        public override BinarySerializer SerializerBigEndian { get; }
        public override BinaryDeserializer DeserializerLittleEndian { get; }
        public override BinaryDeserializer DeserializerBigEndian { get; }
        
        #endregion
        #region Constructors
        internal DataTypeDateTime(IEnumerable<string> names) : base(typeof(DateTime), names) {}
        #endregion

    }
}
