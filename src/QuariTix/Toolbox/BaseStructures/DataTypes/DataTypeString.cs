using System;
using System.Collections.Generic;
using System.Text;

namespace QuariTix.Toolbox.BaseStructures.DataTypes;

/// <summary>
/// Defines the character string data type. The string its managed like a whole thing, and not as a sequence of
/// <see cref="char"/>s. This means that serialization, deserialization, validation or conversions happen
/// on the whole string and not on individual characters.
/// <para>
/// <b>Valid or accepted values for strings:</b> 1) strings and individual characters; 2) other objects via text representation (although this may depend on the use case).
/// <br/>
/// Because of this, strings are considered a generic data type and other data types can be expressed as strings.
/// For example, using the <see cref="DataType.Convert"/> method on a string containing <c>"123"</c> will return the value <c>123</c> for 
/// <see cref="DataTypeInt8"/>.
/// </para>
/// </summary>
/// <para>
/// <b>Big Endian Support:</b> In the context of strings when we say big endian one refers to the encoding used to serialize/deserialize,
/// since its not possible to have "false" big endian strings, like numbers.
/// </para>
public sealed class DataTypeString : DataType
{
    /// <inheritdoc cref="DataType.Default" />
    public override object Default => string.Empty;

    /// <summary>
    ///  Encoding used for little endian serialization and deserialization of the string
    /// </summary>
    public Encoding EncodingLittleEndian { get; }

    /// <summary>
    ///  Encoding used for big endian serialization and deserialization of the string
    /// </summary>
    public Encoding EncodingBigEndian { get; }

    /// <summary>
    /// Returns if the string object supports binary big endian operations
    /// </summary>
    public bool SupportsBigEndian => EncodingBigEndian != null;

    /// <inheritdoc cref="DataType.SerializerLittleEndian" />
    public override BinarySerializer SerializerLittleEndian { get; }

    /// <inheritdoc cref="DataType.SerializerBigEndian" />
    public override BinarySerializer SerializerBigEndian { get; }

    /// <inheritdoc cref="DataType.DeserializerLittleEndian" />
    public override BinaryDeserializer DeserializerLittleEndian { get; }

    /// <inheritdoc cref="DataType.DeserializerBigEndian" />
    public override BinaryDeserializer DeserializerBigEndian { get; }

    #region Constructors

    /// <summary>
    /// Internal constructor. Use the appropriate constructor in <see cref="StarkDataTypes"/> (e.g. <see cref="StarkDataTypes.CreateString(System.Text.Encoding,System.Collections.Generic.IEnumerable{string})"/>).
    /// </summary>
    /// <param name="encodingLittleEndian">Encoding for little-endian binary operations</param>
    /// <param name="encodingBigEndian">Encoding for big-endian binary operations</param>
    /// <param name="names">Alternative names for the data type. The given value is appended to the list of known names.
    /// <br/>
    /// IMPORTANT: Names MUST be uppercase because always the given name or the name <i>in uppercase</i> will be
    /// compared!</param>
    internal DataTypeString(Encoding encodingLittleEndian, Encoding encodingBigEndian, IEnumerable<string> names) : base(typeof(char), names)
    {
        // Either encoding may be null; a null big-endian encoding turns off big-endian support.
        EncodingLittleEndian = encodingLittleEndian;
        EncodingBigEndian = encodingBigEndian;
        // Returns the number of bytes written, which varies with the encoding and the text. A
        // character or another object is written as its text. The encoding throws if the span is
        // too small.
        SerializerLittleEndian = (bytes, value) => EncodingLittleEndian.GetBytes(value.ToString(), bytes);
        SerializerBigEndian = (bytes, value) =>
        {
            // The null check runs on each call rather than at construction, so a type with only a
            // little-endian encoding can still be created and used.
            if (EncodingBigEndian == null) throw new NotSupportedException("Data type " + Name + " does not support big endian serialization.");
            return EncodingBigEndian.GetBytes(value.ToString(), bytes);
        };
        // No length prefix or terminator is read. The whole span is decoded and reported as
        // consumed, so callers must slice the span to the string's length first.
        DeserializerLittleEndian = (ReadOnlySpan<byte> bytes, out object value) =>
        {
            value = EncodingLittleEndian.GetString(bytes) ?? string.Empty;
            return bytes.Length;
        };
        DeserializerBigEndian = (ReadOnlySpan<byte> bytes, out object value) =>
        {
            if (EncodingBigEndian == null) throw new NotSupportedException("Data type " + Name + " does not support big endian deserialization.");
            value = EncodingBigEndian.GetString(bytes) ?? string.Empty;
            return bytes.Length;
        };
    }

    /// <summary>
    /// Convenience constructor for string encodings with the same encoding for big and little endian, or just one the ones that
    /// supports both endians, like UTF8, raw ASCII, etc. 
    /// </summary>
    /// <param name="encoding">Encoding for big and little-endian binary operations</param>
    /// <param name="names">Alternative names for the data type. The given value is appended to the list of known names.
    /// <br/>
    /// IMPORTANT: Names MUST be uppercase because always the given name or the name <i>in uppercase</i> will be
    /// compared!</param>
    internal DataTypeString(Encoding encoding, IEnumerable<string> names) : this(encoding, encoding, names)
    {
    }
    #endregion

    /// <summary>
    /// The text itself is the value, so parsing gives it back unchanged.
    /// </summary>
    public override StringParser Parser => text => text;

    /// <inheritdoc cref="DataType.CompareEquality"/>
    public override bool CompareEquality(object value1, object value2)
    {
        // Non-string values become null, so two non-strings compare equal and a string never
        // equals a non-string. The comparison uses the invariant culture, which is linguistic
        // rather than ordinal.
        return string.Equals(value1 as string, value2 as string, StringComparison.InvariantCulture);
    }
}
