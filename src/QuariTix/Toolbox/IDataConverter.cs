using System.Collections;
using System.Reflection;
using QuariTix.Toolbox.BaseStructures.DataTypes;

namespace QuariTix.Toolbox;

/// <summary>Utility class to convert value types.</summary>
public interface IDataConverter
{
	/// <summary>System type to witch this converter belongs to.</summary>
	Type BaseType { get; }

	/// <summary>Static parse string method of this data converter type.</summary>
	MethodInfo? StringParser { get; }

	/// <summary>Determines whether this instance can convert the specified object type.</summary>
	/// <param name="type">The type of object to convert.</param>
	/// <returns>
	/// <see langword="true" /> if this instance can convert the specified value; otherwise,
	/// <see langword="false" />.
	/// </returns>
	/// <remarks>
	/// Asymmetric conversions are acceptable; it is not necessary to return <code>true</code> from
	/// <code>IDataConverter</code> &lt; WordConverter &gt; (<code>value</code>) just because you
	/// return <code>true</code> from
	/// <code>IDataConverter</code> &lt; Int32Converter &gt; (<code>value</code>).
	/// </remarks>
	bool CanConvert(Type type);

	/// <summary>Determines whether this instance can convert the specified object type.</summary>
	/// <param name="type">Data type value.</param>
	/// <returns>
	/// <see langword="true" /> if this instance can convert the specified value; otherwise,
	/// <see langword="false" />.
	/// </returns>
	/// <remarks>
	/// Asymmetric conversions are acceptable; it is not necessary to return <code>true</code> from
	/// <code>IDataConverter</code> &lt; Word &gt; (<code>value</code>) just because you return
	/// <code>true</code> from
	/// <code>IDataConverter</code> &lt; Int32 &gt; (<code>value</code>).
	/// </remarks>
	bool CanConvert(DataType type);

	/// <summary>Converts the specified value to DataType.</summary>
	/// <param name="value">Value to convert.</param>
	/// <param name="encoding">Byte encoding.</param>
	/// <returns>Byte array.</returns>
	/// <exception cref="NotSupportedException">Actual type of value is not supported.</exception>
	/// <exception cref="ArgumentException">Value count does not match expected count.</exception>
	byte[] Serialize(object value, ByteOrder encoding);

	/// <summary>Converts the specified value to DataType format with Value-byteEncoding (Native format).</summary>
	/// <param name="value">Value to convert.</param>
	/// <returns>Byte array.</returns>
	/// <exception cref="NotSupportedException">Actual type of value is not supported.</exception>
	/// <exception cref="ArgumentException">Value count does not match expected count.</exception>
	byte[] Serialize(object value);

	/// <summary>Converts the specified buffer to DataType type object.</summary>
	/// <param name="buffer">Buffer to convert.</param>
	/// <param name="encoding">Byte encoding.</param>
	/// <returns>Value type object composed of buffer data.</returns>
	/// <exception cref="NotSupportedException">Actual type of buffer is not supported.</exception>
	object Deserialize(byte[] buffer, ByteOrder encoding);

	/// <summary>
	/// Converts the specified buffer to DataType type object,
	/// using Value-byteEncoding (Native format).
	/// </summary>
	/// <param name="buffer">Buffer to convert.</param>
	/// <returns>Value type object composed of buffer data.</returns>
	/// <exception cref="NotSupportedException">Actual type of buffer is not supported.</exception>
	object Deserialize(byte[] buffer);

	/// <summary>Parse a string value to object of this converter type.</summary>
	/// <param name="text">The string containing the value to convert.</param>
	/// <returns>Object of this converter type.</returns>
	/// <exception cref="FormatException">
	/// Value format does not match Value
	/// range for converter type.
	/// </exception>
	object ParseString(string text);

	/// <summary>Try parse a string value to object of this converter type.</summary>
	/// <param name="text">The string containing the value to convert.</param>
	/// <param name="value">Object to receive the value when success is true.</param>
	/// <returns>
	/// <see langword="true" /> if value of the string can be parsed as this converter type;
	/// otherwise,
	/// <see langword="false" />.
	/// </returns>
	bool TryParseString(string text, out object? value);

	/// <summary>Parse a hexadecimal string value to object of this converter type.</summary>
	/// <param name="hex">Hexadecimal string value.</param>
	/// <returns>Object of this converter type.</returns>
	/// <exception cref="FormatException">
	/// Value format does not match Value
	/// range for converter type.
	/// </exception>
	object ParseHex(string hex);

	/// <summary>Parse a hexadecimal string value to object of this converter type.</summary>
	/// <param name="hex">Hexadecimal string value.</param>
	/// <param name="byteOrder">Byte order.</param>
	/// <returns>Object of this converter type.</returns>
	/// <exception cref="FormatException">
	/// Value format does not match Value
	/// range for converter type.
	/// </exception>
	object ParseHex(string hex, ByteOrder byteOrder);

	/// <summary>
	/// Gets the comparer for this converter type. e.g.. <see cref="Comparer"/>, <see cref="Comparer{T}"/>,
	/// <see cref="IEqualityComparer"/> or <see cref="IEqualityComparer{T}"/>.
	/// </summary>
	/// <returns>
	/// Comparer for Value type or IEqualityComparer for reference type (string).
	/// </returns>
	IEqualityComparer GetComparer();
}

/// <summary>Utility class to convert value types.</summary>
/// <typeparam name="T">IDataConverter type.</typeparam>
public interface IDataConverter<T> : IDataConverter
{
	/// <summary>Converts the specified value to DataType type as an array of bytes.</summary>
	/// <param name="value">Value to convert.</param>
	/// <param name="encoding">Byte encoding.</param>
	/// <returns>Value converted as an array of bytes.</returns>
	byte[] Serialize(T value, ByteOrder encoding);

	/// <summary>Converts the specified buffer to DataType type object.</summary>
	/// <param name="buffer">Buffer to convert.</param>
	/// <param name="encoding">Byte encoding.</param>
	/// <returns>Concrete Value type object composed from buffer.</returns>
	T Deserialize(byte[] buffer, ByteOrder encoding);

	/// <summary>Parse a string value to concrete IDataConverter type.</summary>
	/// <param name="text">The string containing the value to convert.</param>
	/// <returns>Concrete Value type object.</returns>
	/// <exception cref="FormatException">
	/// Value format does not match Value
	/// range for converter type.
	/// </exception>
	new T ParseString(string text);

	/// <summary>Try parse a hexadecimal string value to concrete IDataConverter type.</summary>
	/// <param name="text">Hexadecimal string value.</param>
	/// <param name="value">Concrete Value type object.</param>
	/// <returns>
	/// <see langword="true" /> if value of the string can be parsed as this converter type;
	/// otherwise,
	/// <see langword="false" />.
	/// </returns>
	bool TryParseString(string text, out T? value);

	/// <summary>Converts a hex string to DataType type.</summary>
	/// <param name="hex">Hexadecimal string value.</param>
	/// <returns>Value converted to this converter type.</returns>
	/// <exception cref="ArgumentException">
	/// Actual hex string length does not match the Value type
	/// length exactly.
	/// </exception>
	T ParseHex(string hex);

	/// <summary>Converts a hex string to DataType type at a specific byte order.</summary>
	/// <param name="hex">Hexadecimal string value.</param>
	/// <param name="byteOrder">Byte order.</param>
	/// <returns>Value converted to this converter type.</returns>
	/// <exception cref="ArgumentException">
	/// Actual hex string length does not match the Value type
	/// length exactly.
	/// </exception>
	new T ParseHex(string hex, ByteOrder byteOrder);

	/// <summary>
	/// Gets the comparer for this converter type. e.g.. <see cref="Comparer" />,
	/// <see cref="Comparer{T}" />,
	/// <see cref="IEqualityComparer" /> or <see cref="IEqualityComparer{T}" />.
	/// </summary>
	/// <returns>
	/// Comparer for Value type or IEqualityComparer for reference type (string).
	/// </returns>
	new IEqualityComparer<T> GetComparer();
}
