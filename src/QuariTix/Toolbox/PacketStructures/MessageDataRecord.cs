/*
 * Holds a named message value together with its System.Type. The second constructor also attaches
 * a map from bit definitions to values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MessengerUtilities = QuariTix.Toolbox.BaseStructures.MessengerUtilities;

// ReSharper disable once CheckNamespace
namespace QuariTix.Toolbox.PacketStructures;

public record MessageDataRecord(string _name, Type _dataType, object _value)
{
    public MessageDataRecord(string _name, Type _dataType, object _value, Dictionary<MessengerUtilities.BitDef, object> _bits)
        : this(_name, _dataType, _value)
    {
        bits = _bits;
    }
        
    public string Name = _name;
    public Type DataType = _dataType;
    public object Value = _value;

    /// <summary>
    /// This stays null unless the four-argument constructor set it.
    /// </summary>
    public Dictionary<MessengerUtilities.BitDef, object> bits;

    /// <summary>
    /// Any() is called on bits directly, with no null check.
    /// </summary>
    private bool hasBits => bits.Any();
}
