/*
 * A reference to a structure by name. Equality and hashing use the name's ordinal string
 * comparison, so "Sync" and "sync" are different references.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace QuariTix.Toolbox.PacketStructures;

public readonly struct StructureReference(string name) : IEquatable<StructureReference>
{
    public string Name => name;

    [SuppressMessage("ReSharper", "ArrangeMethodOrOperatorBody")]
    public static explicit operator StructureReference(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name, nameof(name));
        return new StructureReference(name);
    }
    
    [SuppressMessage("ReSharper", "ArrangeMethodOrOperatorBody")]
    public static explicit operator string(StructureReference reference) => reference.Name;

    public override string ToString() => $"StructureReference {{ Name = {Name} }}";

    public static bool operator !=(StructureReference left, StructureReference right) => !(left == right);
    
    public static bool operator ==(StructureReference left, StructureReference right) => left.Equals(right);

    /// <summary>
    /// The hash comes from the same string comparer that Equals uses, so equal references hash
    /// alike.
    /// </summary>
    public override int GetHashCode() => EqualityComparer<string>.Default.GetHashCode(name);
    
    /// <summary>
    /// Any other object, including a plain string with the same text, is unequal.
    /// </summary>
    public override bool Equals(object? obj) => obj is StructureReference && Equals((StructureReference)obj);
    
    public bool Equals(StructureReference other) => Name == other.Name;
}
