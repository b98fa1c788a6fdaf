namespace QuariTix.Toolbox.Utilities;

/// <summary>
/// Enumerates types of structure attributes to represent different functional fields of a
/// structure.
/// Note that this enumeration implements flags aimed to be used as a set of attributes.
/// </summary>
[Flags]
public enum StructureAttributes
{
	/// <summary>
	/// Null is zero, so HasFlag(Null) is always true; test for it with equality. The composites
	/// overlap: ChecksumField equals Restricted, and DataField and LengthField both contain
	/// Validator and Invisible.
	/// </summary>
	Null = 0x00,

	/// <summary>Message header field identifier.</summary>
	TypeIdentifier = 0x01,

	/// <summary>Message code identifier.</summary>
	MessageIdentifier = 0x02,

	/// <summary>Message physical channel identifier.</summary>
	ChannelIdentifier = 0x04,

	/// <summary>Field is used as data checksum.</summary>
	Validator = 0x08,

	/// <summary>Field will not be processed as part of the data.</summary>
	Invisible = 0x10,

	/// <summary>Group of marked structure fields that are reserved for internal use.</summary>
	Restricted = Validator
	             | Invisible,

	/// <summary>Group of marked structure fields related to data frame exchange.</summary>
	DataField = TypeIdentifier
	            | MessageIdentifier
	            | ChannelIdentifier
	            | Validator
	            | Invisible,

	/// <summary>Checksum field.</summary>
	ChecksumField = Invisible | Validator,

	/// <summary>Length field.</summary>
	LengthField = Invisible | Validator | MessageIdentifier | TypeIdentifier,
}
