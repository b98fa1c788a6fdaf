namespace QuariTix.Toolbox;

/// <summary>
/// Enumerates different order (Endianness) of multi-byte encoding on memory (little to big or big to little endian).
/// </summary>
public enum ByteOrder
{
	/// <summary>
	/// Form of memory layout when least significant byte appears first.
	/// </summary>
	LittleEndian = 0,

	/// <summary>
	/// Form of memory layout when the most significant byte appears first.
	/// </summary>
	BigEndian,

	/// <summary>
	/// Form of memory layout is specified by the computer architecture in use (default).
	/// <remarks>Most Intel and Intel-compatible processors are Little Endians.</remarks>
	/// </summary>
	Native,

	/// <summary>
	/// <see cref="BigEndian"/> - Most significant byte appears first. Used by TCP/IP protocol.
	/// <remarks>Motorola processors are Big Endians.</remarks>
	/// </summary>
	Network = BigEndian,
}
