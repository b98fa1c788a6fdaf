using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using QuariTix.Toolbox.BaseStructures.DataTypes;
using Type = System.Type;

namespace QuariTix.Toolbox.PacketStructures.PacketFieldValues;

public abstract class PacketFieldValue
{
    public DataType Type { get; }

    public PacketFieldValue(DataType dataType)
    {
        ArgumentNullException.ThrowIfNull(dataType, nameof(dataType));

        Type = dataType;
    }

    public abstract bool Check(object value);

    /// <summary>
    /// Gets value at index.
    /// </summary>
    /// <param name="index">Element index.</param>
    /// <param name="isBigEndian">True for MSB, false for LSB.</param>
    /// <returns>Returns expected value at index.</returns>
    public abstract byte[] GetValue(int index, bool isBigEndian = false);

    /// <summary>
    /// A null value is always false. Otherwise the value's type, or its element type for sequences,
    /// must equal the data type's base type.
    /// </summary>
    protected bool CheckValueType(object value)
    {
        if (value == null) return false;

        Type valueType = value.GetType();

        if (value is IEnumerable)
        {
            // SingleOrDefault throws if the type implements IEnumerable<T> for more than one T.
            var enumerable = valueType.GetInterfaces()
                .SingleOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            
            if (enumerable != null)
            {
                valueType = enumerable.GetGenericArguments()[0];
                
                // Nullable elements are unwrapped, so an int?[] is checked as int.
                if (valueType.IsGenericType && valueType.GetGenericTypeDefinition() == typeof(Nullable<>))
                {
                    valueType = valueType.GetGenericArguments()[0];
                }
            }
        }

        return Type.BaseType == valueType;
    }
}
