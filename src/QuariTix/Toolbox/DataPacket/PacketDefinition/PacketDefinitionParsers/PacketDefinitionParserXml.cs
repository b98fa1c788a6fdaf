/*
 * Reads an XML packet definition held by a PacketDefinitionParserSessionXml and builds from it the
 * packet format parameters, checksum algorithms, validators, length definitions and sections. Each
 * overridden hook casts the session to the XML session and reads one node the session has already
 * located. The extract methods are iterators, so no node is parsed until their results are
 * enumerated. Validators and lengths find fields by name through session.GetField, and checksum
 * validators may name algorithms through session.GetChecksumAlgorithm, so those lookups rely on
 * the session already knowing the fields and declared algorithms. Static helpers read trimmed
 * attribute text and turn it into booleans, enums, numbers, lengths, indexes, data types and
 * expected values, returning null when an attribute is absent.
 */
using System.ComponentModel;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml;
using QuariTix.Toolbox.BaseStructures;
using QuariTix.Toolbox.BaseStructures.DataTypes;
using QuariTix.Toolbox.DataIntegrity;
using QuariTix.Toolbox.DataIntegrity.CRC;
using QuariTix.Toolbox.DataIntegrity.StandartChecksum;
using QuariTix.Toolbox.DataPacket.PacketDefinition.PacketDefinitionValidators;
using QuariTix.Toolbox.PacketStructures;
using QuariTix.Toolbox.PacketStructures.Metrics;
using QuariTix.Toolbox.PacketStructures.PacketFields;
using QuariTix.Toolbox.PacketStructures.PacketFieldValues;
using QuariTix.Toolbox.PacketStructures.PacketUtilities;
using QuariTix.Toolbox.PacketStructures.PacketValidators;
using QuariTix.Toolbox.PacketStructures.Sections;

namespace QuariTix.Toolbox.DataPacket.PacketDefinition.PacketDefinitionParsers;

/// <summary>
///     <para>Provides the implementation of packet definition file parser for XML file (.xml).</para>
/// </summary>
[PacketDefinitionParser("XML Packet Definition File Parser", ".xml",
                        typeof(PacketDefinitionParserSessionXml), typeof(PacketDefinitionValidatorXml))]
public sealed class PacketDefinitionParserXml : PacketDefinitionParser
{
	#region Constant Declaration

	/// <summary>Defines the Node name of the PacketDefinition.</summary>
	public const string NodeNamePacketDefinition = "PacketDefinition";

	/// <summary>Defines the node name of the packet validators.</summary>
	public const string NodeNamePacketValidators = "PacketValidators";

	/// <summary>Defines the node name of the packet checksum algorithms on the packet definition file.</summary>
	public const string NodeNameChecksumAlgorithms = "PacketChecksumAlgorithms";

	/// <summary>Defines the node name of the packet lengths on the packet definition file.</summary>
	public const string NodeNamePacketLengths = "PacketLengths";

	/// <summary>Defines the node name of the packet format on the packet definition file.</summary>
	public const string NodeNamePacketFormat = "PacketFormat";

	/// <summary>Defines the tag name of the container sections.</summary>
	public const string SectionTagContainer = "Section";

	/// <summary>Defines the tag name of the payload sections.</summary>
	public const string SectionTagPayload = "Payload";

	/// <summary>Defines the tag name of the individual fields.</summary>
	public const string FieldTagIndividual = "Field";

	/// <summary>Defines the tag name of the bunch of field groups.</summary>
	public const string FieldTagGroup = "FieldGroup";

	/// <summary>Defines the attribute name for the name.</summary>
	public const string AttributeName = "name";

	/// <summary>Defines the attribute name for the data type.</summary>
	public const string AttributeDataType = "dataType";

	/// <summary>Defines the attribute name for the endianness settings.</summary>
	public const string AttributeIsBigEndian = "isBigEndian";

	/// <summary>Defines the attribute name for the length.</summary>
	public const string AttributeLength = "length";

	/// <summary>Defines the attribute name for the offset.</summary>
	public const string AttributeOffset = "offset";

	/// <summary>Defines the attribute name for expected value.</summary>
	public const string AttributeExpectedValue = "expected";

	#endregion


	#region Methods

	/// <summary>
	///     <para>Begins parsing the packet definition file.</para>
	/// </summary>
	/// <param name="session">Parser session.</param>
	/// <exception cref="T:System.InvalidOperationException"></exception>
	protected override PacketFormatParameters BeginParsing(PacketDefinitionParserSession session)
	{
		// Only an XML session carries the located nodes this parser reads, so any other session
		// type is rejected before anything is parsed.
		if (!(session is PacketDefinitionParserSessionXml sessionXml)) { throw new InvalidOperationException(); }

		// get the packet format node
		XmlNode nodePacketFormat = sessionXml.NodePacketFormat;
		// create new packet format parameters structure
		PacketFormatParameters parameters = new();
		// The format length comes from the length attribute of the PacketFormat node.
		// StructureLength.Parse receives the trimmed text, or null when the attribute is absent.
		parameters.Length     = AttributeParseLength(nodePacketFormat);
		// A missing attribute, or text that bool.TryParse rejects, falls back to
		// PacketFormatOptionsDefault.IsBigEndian. For example, "yes" gives the default, while "
		// TRUE " gives true.
		parameters.IsBigEndian = AttributeParseIsBigEndian(nodePacketFormat) ??
		                         PacketFormatOptionsDefault.IsBigEndian;
		return parameters;
	}

	protected override void EndParsing(PacketDefinitionParserSession session)
	{
		// Only XML sessions can be parsed by this parser. The whole document was read when the
		// session opened, so nothing is left to tear down; the caller disposes the session.
		if (!(session is PacketDefinitionParserSessionXml)) { throw new InvalidOperationException(); }
	}

	// Checksum algorithms
	private static IChecksumParameters ParseCrcParameters(XmlNode nodeParameters)
	{
		// Extract checksum parameters
		int width = AttributeParse<int>(nodeParameters, "width") !.Value;

		// The width attribute picks the unsigned integer type that holds every CRC value. For
		// example, width 16 selects the 16-bit unsigned type, whose converter then parses
		// polynomial, init and xorOut. An unsupported width has no such type and throws. A missing
		// width leaves the nullable empty, so reading .Value throws InvalidOperationException.
		DataTypeInteger structDataType = DataType.GetUnsignedIntegerType(width) ??
		                                  throw new PacketDefinitionParserChecksumException(
			                                  "The packet checksum definition is invalid.");

		// Polynomial, init and xorOut are required. Each is converted with the width type's
		// converter, so the boxed values have the runtime type that CrcParameters<T> is closed
		// over, and Activator can match the constructor.
		object polynomial = structDataType.Converter.ConvertFromString(
			AttributeParseString(nodeParameters, "polynomial") ??
			throw new PacketDefinitionParserChecksumException("The packet checksum definition is invalid."));

		object init = structDataType.Converter.ConvertFromString(
			AttributeParseString(nodeParameters, "init") ??
			throw new PacketDefinitionParserChecksumException("The packet checksum definition is invalid."));

		object xorOut = structDataType.Converter.ConvertFromString(
			AttributeParseString(nodeParameters, "xorOut") ??
			throw new PacketDefinitionParserChecksumException("The packet checksum definition is invalid."));

		// Both reflection flags are optional and default to false when absent or not valid boolean
		// text.
		bool reflectIn  = AttributeParseBoolean(nodeParameters, "reflectIn") ?? false;
		bool reflectOut = AttributeParseBoolean(nodeParameters, "reflectOut") ?? false;

		// Create checksum parameters
		Type parametersType = typeof(CrcParameters<>).MakeGenericType(structDataType.BaseType);
		// The order here (width, polynomial, init, xorOut, reflectIn, reflectOut) must match a
		// CrcParameters<T> constructor, because Activator picks the constructor by the runtime
		// types of these arguments.
		object?[] parametersArguments =
		{
			width, polynomial, init, xorOut, reflectIn, reflectOut
		};

		IChecksumParameters parameters;
		// Any construction failure is reported as a checksum exception. This covers a constructor
		// that doesn't match (MissingMethodException) and a constructor that throws (wrapped in
		// TargetInvocationException).
		try { parameters = (IChecksumParameters)Activator.CreateInstance(parametersType, parametersArguments); } catch
		{
			throw new PacketDefinitionParserChecksumException("The packet checksum definition is invalid.");
		}

		if (parameters == null)
		{
			throw new PacketDefinitionParserChecksumException("The packet checksum definition is invalid.");
		}

		return parameters;
	}

	/// <summary>
	/// Builds XOR checksum parameters in the same way as the CRC case: width picks the unsigned
	/// type, but only width and an optional init are passed on.
	/// </summary>
	private static IChecksumParameters ParseXorParameters(XmlNode nodeParameters)
	{
		// Extract checksum parameters
		int width = AttributeParse<int>(nodeParameters, "width") !.Value;

		DataTypeInteger structDataType = DataType.GetUnsignedIntegerType(width) ??
		                                  throw new PacketDefinitionParserChecksumException(
			                                  "The packet checksum definition is invalid.");

		Type parametersType = typeof(XorChecksumParameters<>).MakeGenericType(structDataType.BaseType);
		// The initial value is optional and defaults to zero, of the width's type, when the
		// attribute is absent.
		object? init = structDataType.Converter.ConvertFromString(AttributeParseString(nodeParameters, "init") ?? "0");
		// XorChecksumParameters<T> is built from width and init only. init must already be boxed
		// as T for the constructor lookup to succeed.
		object?[] parametersArguments =
		{
			width, init
		};

		IChecksumParameters parameters;
		try { parameters = (IChecksumParameters)Activator.CreateInstance(parametersType, parametersArguments); } catch
		{
			throw new PacketDefinitionParserChecksumException("The packet checksum definition is invalid.");
		}

		if (parameters == null)
		{
			throw new PacketDefinitionParserChecksumException("The packet checksum definition is invalid.");
		}

		return parameters;
	}

	/// <summary>
	/// Same steps as the XOR case, but the type is closed over SumChecksumParameters&lt;T&gt;. init
	/// defaults to zero of the width type when the attribute is absent.
	/// </summary>
	private static IChecksumParameters ParseSumParameters(XmlNode nodeParameters)
	{
		// Extract checksum parameters
		int width = AttributeParse<int>(nodeParameters, "width") !.Value;

		DataTypeInteger structDataType = DataType.GetUnsignedIntegerType(width) ??
		                                  throw new PacketDefinitionParserChecksumException(
			                                  "The packet checksum definition is invalid.");

		Type parametersType = typeof(SumChecksumParameters<>).MakeGenericType(structDataType.BaseType);
		object? init = structDataType.Converter.ConvertFromString(AttributeParseString(nodeParameters, "init") ?? "0");
		object?[] parametersArguments =
		{
			width, init
		};

		IChecksumParameters parameters;
		try { parameters = (IChecksumParameters)Activator.CreateInstance(parametersType, parametersArguments); } catch
		{
			throw new PacketDefinitionParserChecksumException("The packet checksum definition is invalid.");
		}

		if (parameters == null)
		{
			throw new PacketDefinitionParserChecksumException("The packet checksum definition is invalid.");
		}

		return parameters;
	}

	/// <summary>
	/// Yields one named algorithm for each child of the checksum algorithms node. The name comes
	/// from the name attribute, and the type attribute selects the CRC, XOR or SUM parameter
	/// parser.
	/// </summary>
	protected override IEnumerable<PacketChecksumAlgorithm> ExtractChecksumAlgorithms(
		PacketDefinitionParserSession sessionBase)
	{
		PacketDefinitionParserSessionXml? session = sessionBase as PacketDefinitionParserSessionXml;
		// The section is optional; without it there is nothing to extract.
		if (session!.NodeChecksumAlgorithms is not { } nodes) yield break;

		foreach (XmlNode checksumNode in nodes.ChildNodes.Cast<XmlNode>())
		{
			// Extract checksum parameters
			string name = AttributeParseName(checksumNode) !;
			// The type text is matched to ChecksumType ignoring case, so "crc" and "CRC" both
			// select CRC. Unknown or missing text gives null.
			ChecksumType? checksumtype = AttributeParseEnum<ChecksumType>(checksumNode, "type");
			IChecksumParameters? parameters = null;
			if (checksumtype is { } checksumTypeValue)
				parameters = checksumTypeValue switch
				{
					ChecksumType.CRC => ParseCrcParameters(checksumNode),
					ChecksumType.XOR => ParseXorParameters(checksumNode),
					ChecksumType.SUM => ParseSumParameters(checksumNode),
					_                => parameters
				};

			// Parameters stay null when the type is missing or unknown, or is a member the switch
			// does not handle. Each of those cases throws.
			if (parameters == null)
			{
				throw new PacketDefinitionParserChecksumException("The packet checksum definition is invalid.");
			}

			// Each algorithm is produced only when the caller advances the enumeration, so a bad
			// node throws at that point, not when this method is called.
			yield return new PacketChecksumAlgorithm(name, parameters);
		}
	}

	/// <summary>
	/// Builds one validator for the field named by the node's name attribute. The type attribute
	/// selects a Sync validator, which matches an expected value, or a Checksum validator. Any
	/// other type throws.
	/// </summary>
	private static PacketValidator? ParseValidator(XmlNode validatorNode, PacketDefinitionParserSession session)
	{
		// Extract validator parameters
		if (validatorNode == null) { throw new ArgumentNullException(nameof(validatorNode)); }

		string fieldName = AttributeParseName(validatorNode) !;

		// Get the validated packet field by name
		PacketField? validatorField = session.GetField(fieldName);
		// A validator may refer only to a field the session already knows, so an unknown name is
		// rejected.
		if (validatorField == null)
		{
			throw new PacketDefinitionParserValidatorException("The packet validator definition is invalid.");
		}

		// Parse according to validator type
		ValidatorType? validatorValue = AttributeParseEnum<ValidatorType>(validatorNode, "type");
		// The type attribute is parsed ignoring case. A missing or unrecognised type skips the
		// switch and reaches the throw at the end.
		if (validatorValue is { } validatorType)
			switch (validatorType)
			{
				// if the validator is Sync (i.e. it controls for the synchronization bytes), parse the Sync validator
				case ValidatorType.Sync:
				{
					// Get the expected value expression
					PacketFieldValue? expectedValue = AttributeParseExpectedValue(validatorNode, validatorField);

					// Create the packet validator
					return new PacketValidatorSync(fieldName, expectedValue);
				}
				// The algorithm attribute is resolved in this order. "XOR" or "SUM" (any case)
				// builds a basic algorithm sized to the validated field. Text starting with '@'
				// names an algorithm declared in the checksum algorithms section; for example,
				// "@crc1" looks up "crc1". Any other text is looked up in
				// ChecksumParametersCatalog.
				case ValidatorType.Checksum:
				{
					// Get the checksum algorithm by name
					string? algorithmName = AttributeParseString(validatorNode, "algorithm");
					PacketChecksumAlgorithm? algorithm;
					if (algorithmName!.Equals("XOR", StringComparison.OrdinalIgnoreCase) ||
					    algorithmName.Equals("SUM", StringComparison.OrdinalIgnoreCase)) algorithm
						= CreateBasicChecksumAlgorithm(algorithmName, validatorField);
					else if (algorithmName.StartsWith('@')) algorithm = session.GetChecksumAlgorithm(algorithmName[1..]);
					else
					{
						IChecksumParameters? algorithmParameters =
							ChecksumParametersCatalog.GetParameters(algorithmName);
						if (algorithmParameters == null)
						{
							throw new PacketDefinitionParserValidatorException(
								"The packet validator definition is invalid.");
						}

						algorithm = new PacketChecksumAlgorithm(algorithmName, algorithmParameters);
					}

					// The '@' lookup gives null when no declared algorithm has that name, and that
					// case is rejected here.
					if (algorithm == null)
					{
						throw new PacketDefinitionParserValidatorException(
							"The packet validator definition is invalid.");
					}

					// Get the subject range where the checksum calculation will be applied
					StructureIndex? startIndex = AttributeParseIndex(validatorNode, "start");
					// Start and end are optional and bound the bytes the checksum covers. Each is
					// passed on as StructureIndex.Parse returns it.
					StructureIndex? endIndex   = AttributeParseIndex(validatorNode, "end");

					// Create the packet validator
					return new PacketValidatorChecksum(fieldName, validatorField.Serializer,
					                                       algorithm, startIndex, endIndex);
				}
			}

		// undefined or unsupported validator type
		throw new PacketDefinitionParserValidatorException("The packet validator definition is invalid.");
	}

	/// <summary>
	/// Builds an XOR or SUM algorithm whose width equals the validated field's size in bits. For
	/// example, an 8-bit checksum field gives width 8, a byte-sized unsigned type and an init value
	/// of zero.
	/// </summary>
	private static PacketChecksumAlgorithm CreateBasicChecksumAlgorithm(
		string            algorithmName,
		PacketField validatorField)
	{
		int width = validatorField.Type.SizeBits;

		DataTypeInteger structDataType = DataType.GetUnsignedIntegerType(width) ??
		                                  throw new PacketDefinitionParserValidatorException(
			                                  "The packet validator definition is invalid.");

		// The caller sends only "XOR" or "SUM", so any name that isn't XOR selects the SUM
		// parameters type.
		Type parametersType = (algorithmName.Equals("XOR", StringComparison.OrdinalIgnoreCase)
			                       ? typeof(XorChecksumParameters<>)
			                       : typeof(SumChecksumParameters<>)).MakeGenericType(structDataType.BaseType);
		// The basic algorithms always start from zero, converted to the width type so the
		// constructor's generic argument matches.
		object init = structDataType.Converter.ConvertFromString("0");
		object?[] parametersArguments =
		{
			width, init
		};

		IChecksumParameters parameters;
		try { parameters = (IChecksumParameters)Activator.CreateInstance(parametersType, parametersArguments); } catch
		{
			throw new PacketDefinitionParserValidatorException("The packet validator definition is invalid.");
		}

		if (parameters == null)
		{
			throw new PacketDefinitionParserValidatorException("The packet validator definition is invalid.");
		}

		return new PacketChecksumAlgorithm(algorithmName, parameters);
	}

	/// <summary>
	/// Yields one validator for each child of the validators node, in document order. Field names
	/// are resolved through the session as each child is reached.
	/// </summary>
	protected override IEnumerable<PacketValidator> ExtractValidators(PacketDefinitionParserSession sessionBase)
	{
		PacketDefinitionParserSessionXml? session = sessionBase as PacketDefinitionParserSessionXml;
		// The section is optional; without it there is nothing to extract.
		if (session!.NodePacketValidators is not { } nodes) yield break;

		// Extract packet validators section node from the document
		// Parse the nodes
		foreach (XmlNode validatorNode in nodes.ChildNodes)
		{
			// ParseValidator throws on any invalid node, so one bad validator ends the
			// enumeration.
			PacketValidator? validator = ParseValidator(validatorNode, session!);
			if (validator != null) { yield return validator; }
		}
	}

	/// <summary>
	/// Builds a length definition from the field named by the name attribute. Only the FieldValue
	/// type is handled; any other or missing type throws.
	/// </summary>
	private static PacketLength? ParseLength(XmlNode lengthNode, PacketDefinitionParserSession session)
	{
		if (lengthNode == null) { throw new ArgumentNullException(nameof(lengthNode)); }

		string fieldName = AttributeParseName(lengthNode) !;

		// Get the length defining packet field
		PacketField? packetField = session.GetField(fieldName);
		if (packetField == null)
		{
			throw new PacketDefinitionParserLengthException("The packet length definition is invalid.");
		}

		// Parse according to length type
		LengthType? type = AttributeParseEnum<LengthType>(lengthNode, "type");
		// The type is parsed ignoring case, so "fieldvalue" also matches LengthType.FieldValue.
		if (type is { } lengthType && lengthType == LengthType.FieldValue)
		{
			// Parse the starting index of the length field
			StructureIndex? startIndex = AttributeParseIndex(lengthNode, "start");
			StructureIndex? endIndex   = AttributeParseIndex(lengthNode, "end");

			// The length keeps the field's base type and serializer, so the length value can be
			// read in the field's own format. The optional start and end indexes are passed on as
			// parsed.
			return new PacketLength(fieldName, packetField.Type.BaseType, packetField.Serializer, startIndex,
			                            endIndex);
		}

		// undefined or unsupported length type
		throw new PacketDefinitionParserLengthException("The packet length definition is invalid.");
	}

	/// <summary>
	/// Yields one length definition for each child of the lengths node. Each child must name a
	/// field the session knows.
	/// </summary>
	protected override IEnumerable<PacketLength> ExtractLengths(PacketDefinitionParserSession sessionBase)
	{
		PacketDefinitionParserSessionXml? session = sessionBase as PacketDefinitionParserSessionXml;
		// The section is optional; without it there is nothing to extract.
		if (session!.NodePacketLengths is not { } nodes) yield break;

		// Extract packet lengths section node from the document
		// Parse the nodes
		foreach (XmlNode lengthNode in nodes.ChildNodes)
		{
			PacketLength? length = ParseLength(lengthNode, session!);
			if (length != null) { yield return length; }
		}
	}

	// **** Stateless methods ****
	private static string? AttributeParseString(XmlNode node, string attributeName)
		=> node.Attributes?.GetNamedItem(attributeName)
		      ?.InnerText.Trim();

	/// <summary>
	/// bool.TryParse accepts "true" or "false" in any case and returns false for null, so an absent
	/// attribute gives null.
	/// </summary>
	private static bool? AttributeParseBoolean(XmlNode node, string attributeName)
		=> bool.TryParse(AttributeParseString(node, attributeName), out bool result)
			   ? result
			   : null;

	/// <summary>
	/// Enum.TryParse is called with ignoreCase true. Numeric text such as "1" is also accepted and
	/// cast to T.
	/// </summary>
	private static T? AttributeParseEnum<T>(XmlNode node, string attributeName) where T : struct
	{
		string? attributeValue = AttributeParseString(node, attributeName);

		return attributeValue == null
			       ? null
			       : Enum.TryParse(typeof(T), attributeValue, true, out object? result)
				       ? (T)result
				       : null;
	}

	/// <summary>
	/// Returns null only when the attribute is absent. Conversion of present text is left entirely
	/// to StringParsers.Parse&lt;T&gt;.
	/// </summary>
	private static T? AttributeParse<T>(XmlNode node, string attributeName)
		where T : struct
	{
		string? attributeValue = AttributeParseString(node, attributeName);

		return attributeValue == null
			       ? null
			       : StringParsers.Parse<T>(attributeValue);
	}

	/// <summary>
	/// Reads the name attribute. Callers apply the null-forgiving operator, so a missing name
	/// passes on as null.
	/// </summary>
	private static string? AttributeParseName(XmlNode node)
		=> AttributeParseString(node, AttributeName);

	/// <summary>
	/// The dataType attribute is required. Its text and the node's tag name go to
	/// XmlUtils.ParseTypeandLength, and the returned type and length form the field's descriptor.
	/// </summary>
	private static StructureTypeDescriptor AttributeParseDataType(XmlNode node)
	{
		string? dataType = AttributeParseString(node, AttributeDataType);

		if (dataType == null)
		{
			throw new ArgumentException(
				"DataType attribute of the given XML node does not have a valid string value.", nameof(node));
		}

		var parsed = XmlUtils.ParseTypeandLength(dataType, node.Name);
		var type = parsed.Item1;
		var length = parsed.Item2;
		return new StructureTypeDescriptor(type, length);
	}

	/// <summary>
	/// Same rule as AttributeParseBoolean, applied to the isBigEndian attribute. Callers use null
	/// to inherit endianness from the enclosing level.
	/// </summary>
	private static bool? AttributeParseIsBigEndian(XmlNode node)
		=> bool.TryParse(AttributeParseString(node, AttributeIsBigEndian), out bool result)
			? result
			: null;

	/// <summary>
	/// Reads the length attribute. Absent text reaches StructureLength.Parse as null.
	/// </summary>
	private static StructureLength? AttributeParseLength(XmlNode node)
		=> StructureLength.Parse(AttributeParseString(node, AttributeLength));

	/// <summary>
	/// With no attribute name given, the offset attribute is read. Validators and lengths pass
	/// "start" or "end" instead.
	/// </summary>
	private static StructureIndex? AttributeParseIndex(XmlNode node, string? attributeName = null)
		=> StructureIndex.Parse(AttributeParseString(node, attributeName ?? AttributeOffset));

	/// <summary>
	/// Splits comma-separated text, trims each item and drops empty items, then converts each item
	/// with T's TypeConverter. For example, "1, 2,,3" gives three elements. The integer path calls
	/// this method by reflection using its name, so renaming it breaks integer array parsing.
	/// </summary>
	private static T[]? AttributeParseArray<T>(string arrayStr) where T : IBinaryNumber<T>
	{
		var array = arrayStr.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		var result = new T[array.Length];

		TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
		if (converter == null) { throw new ArgumentException("There is no converter for the given type " + typeof(T).Name + "."); }

		for (int i = 0; i < result.Length; i++)
		{
			T? value;
			try
			{
				// ReSharper disable once PossibleNullReferenceException
				value = (T?)converter.ConvertFromString(array[i]);
				// A converter result of null is treated like a parse failure, so it surfaces as
				// the same ArgumentException.
				if (value == null) { throw new FormatException(); }
			}
			catch { throw new ArgumentException("One of the array items cannot be converted into type " + typeof(T).Name + ".", nameof(arrayStr)); }

			// Any item that fails to convert aborts the whole array. No partial arrays are
			// returned.
			result[i] = value;
		}

		return result;
	}

	/// <summary>
	/// The expected attribute is required. All four patterns are run on its text, and the field's
	/// data type decides which matches count and in what order. Strings accept only the array form.
	/// Integers try array, then integer list, then range, and reject a word. Anything else returns
	/// null.
	/// </summary>
	private static PacketFieldValue? AttributeParseExpectedValue(XmlNode node, PacketField field)
	{
		string? valueMatchExpression = AttributeParseString(node, AttributeExpectedValue);
		if (valueMatchExpression == null) throw new InvalidOperationException();

		Match valueWord    = PacketDefinitionParser.RegexPatternWord.Match(valueMatchExpression);
		Match valueInteger = PacketDefinitionParser.RegexPatternInteger.Match(valueMatchExpression);
		Match valueArray   = PacketDefinitionParser.RegexPatternArray.Match(valueMatchExpression);
		Match valueRange   = PacketDefinitionParser.RegexPatternRange.Match(valueMatchExpression);

		switch (field.Type)
		{
			// A string field's expected values are written as byte arrays. Each array is turned
			// into a string by the field's own deserializer, so the result follows the field's
			// encoding.
			case DataTypeString:
			{
				if (valueArray.Success)
				{
					var       stringArray = new List<string>();
					int? arrayLength = null;
					// Each capture of the "array" group is one array. Slicing with [1..^1] drops
					// its first and last characters before the comma list is split.
					foreach (string item in valueArray.Groups["array"].Captures.Select(x => x.Value))
					{
						try
						{
							var byteArray = AttributeParseArray<byte>(item[1..^1]);
							if (byteArray == null) throw new InvalidOperationException();
							// The first array fixes the length for all later ones. For example, a
							// 4-byte first array followed by a 3-byte array throws. A fixed-length
							// field also requires every array to match its length.
							if ((arrayLength ??= byteArray.Length) != byteArray.Length) throw new InvalidOperationException("Each array must be in the same length.");
							if (field.IsFixedLength && (int)field.Length != byteArray.Length) throw new InvalidOperationException("Length mismatch.");

							string? str = field.Deserialize(byteArray) as string;
							if (str == null) throw new InvalidOperationException();

							stringArray.Add(str);
						}
						catch (Exception ex)
							{ throw new PacketDefinitionParserException("The packet's expected-value definition could not be parsed.", ex); }
					}

					return new PacketFieldValueString(field.Type, stringArray);
				}

				break;
			}
			case DataTypeInteger fieldType:
			{
				if (valueArray.Success)
				{
					// The array form is allowed only for array fields, and never for bit fields.
					if (!field.IsArray) throw new InvalidOperationException();
					if (field is PacketBitField) throw new InvalidOperationException();

					// Reflection closes AttributeParseArray over the field's integer base type, so
					// each element is converted straight into that type, not into a common numeric
					// type.
					MethodInfo? method = typeof(PacketDefinitionParserXml)
						.GetMethod("AttributeParseArray", BindingFlags.NonPublic | BindingFlags.Static)!.MakeGenericMethod(
							fieldType.BaseType);

					var arrays = new List<Array>();
					int?  arrayLength = null; foreach (string item in valueArray.Groups["array"].Captures.Select(x => x.Value))
					{
						try
						{
							// The captured text without its enclosing characters is the only
							// argument. A result that isn't an Array throws, and that error is
							// then wrapped below.
							Array array = method!.Invoke(null, new[] { item[1..^1] }) as Array
							              ?? throw new InvalidOperationException();
							if ((arrayLength ??= array.Length) != array.Length) throw new InvalidOperationException("Each array must be in the same length.");
							if (field.IsFixedLength && (int)field.Length != array.Length) throw new InvalidOperationException("Length mismatch.");

							arrays.Add(array);
						}
						catch (Exception ex) { throw new PacketDefinitionParserException("The packet's expected-value definition could not be parsed.", ex); }
					}

					return new PacketFieldValueArray(field.Type, arrays);
				}

				// An integer list gives one or more alternative values, each parsed by
				// field.Parse. It is not allowed for array fields.
				if (valueInteger.Success)
				{
					if (field.IsArray) throw new InvalidOperationException();
					var integerValues = new List<object>();
					foreach (object? value in valueInteger.Groups["integer"].Captures.Select(x => x.Value).Select(field.Parse))
					{
						if (value == null) throw new InvalidOperationException();
						integerValues.Add(value);
					}

					// For a bit field, each value is compared with bitField.MaximumValue, and any
					// larger value is rejected. The full width of the underlying data type does
					// not count here.
					if (field is PacketBitField bitField &&
					    integerValues.Cast<IComparable>().Any(value => value.CompareTo(bitField.MaximumValue) > 0))
						throw new InvalidOperationException();
					
					return new PacketFieldValueSingle(field.Type, integerValues);
				}

				// In a range, a missing bound keeps the data type's own limit. For example, text
				// with only an upper bound of 10 gives a range from the type's minimum to 10.
				if (valueRange.Success)
				{
					if (field.IsArray) throw new InvalidOperationException();

					IComparable minimumValue = fieldType.MinimumValue;
					IComparable maximumValue = fieldType.MaximumValue;

					string valueMinimum = valueRange.Groups["lower"].Value;
					if (!string.IsNullOrEmpty(valueMinimum))
					{
						if (field.Parse(valueMinimum) is not IComparable value)
							throw new InvalidOperationException();
						minimumValue = value;
					}

					string valueMaximum = valueRange.Groups["upper"].Value;
					if (!string.IsNullOrEmpty(valueMaximum))
					{
						if (field.Parse(valueMaximum) is not IComparable value) throw new InvalidOperationException();
						maximumValue = value;
					}

					return new PacketFieldValueRange(field.Type, minimumValue, maximumValue);
				}

				// Word text is valid syntax, but no named values exist for integers, so it is
				// rejected outright.
				if (valueWord.Success) { throw new InvalidOperationException("Undefined value for integer data type."); }

				break;
			}
		}

		// Reached when a string field lacks the array form or the field's type is neither string
		// nor integer. The Sync validator then receives null.
		return null;
	}

	/// <summary>
	/// Lazily yields one bit field for each child of the field node. Length defaults to 1, and
	/// offset defaults to where the previous bit field ended. For example, unnamed children with
	/// lengths 3 and 5 get offsets 0 and 3 and the names "Flags[0:3]" and "Flags[3:8]" under a
	/// field named Flags.
	/// </summary>
	private static IEnumerable<PacketBitField> ParseBitFields(XmlNode node, PacketDataField parentField)
	{
		ArgumentNullException.ThrowIfNull(node);
		ArgumentNullException.ThrowIfNull(parentField);

		// Parse field as bit-fields, if any
		int currentBitOffset = 0;
		foreach (XmlNode bitFieldNode in node.ChildNodes)
		{
			int bitFieldLength = AttributeParse<int>(bitFieldNode, AttributeLength) ?? 1;
			int bitFieldOffset = AttributeParse<int>(bitFieldNode, AttributeOffset) ?? currentBitOffset;

			yield return PacketBitField.FromDataField(parentField,
				AttributeParseName(bitFieldNode)
				?? $"{parentField.Name}[{bitFieldOffset}:{bitFieldOffset + bitFieldLength}]",
				bitFieldLength, bitFieldOffset, parentField.IsBigEndian);

			// An explicit offset resets the running position, so the next child without an offset
			// starts directly after it.
			currentBitOffset = bitFieldOffset + bitFieldLength;
		}
	}

	/// <summary>
	/// Builds a data field from the name, dataType and isBigEndian attributes. Endianness falls
	/// back to the enclosing section's.
	/// </summary>
	private static PacketField ParseField(XmlNode fieldNode, bool sectionIsBigEndian)
	{
		ArgumentNullException.ThrowIfNull(fieldNode);

		// Parse field
		string fieldName = AttributeParseName(fieldNode)!;
		StructureTypeDescriptor fieldType = AttributeParseDataType(fieldNode);
		// Reads this field's endianness; without the attribute it inherits the enclosing section's
		// setting.
		bool fieldIsBigEndian = AttributeParseIsBigEndian(fieldNode) ?? sectionIsBigEndian;

		PacketDataField field = new(fieldName, fieldType, fieldIsBigEndian);

		// Parse nodes that stored bit-fields, if any
		return field.DefineBitFields(ParseBitFields(fieldNode, field));
	}

	/// <summary>
	/// The tag name selects the section kind: Section becomes a container whose children are
	/// fields, Payload becomes a payload section, and any other tag throws. A missing length
	/// becomes StructureLength.Null, and endianness is inherited from the parent.
	/// </summary>
	private static PacketSection ParseSection(XmlNode sectionNode, bool isParentBigEndian = false)
	{
		ArgumentNullException.ThrowIfNull(sectionNode);

		// Get the section tag and parse according to section type
		string sectionTagName = sectionNode.Name;
		string sectionName = AttributeParseName(sectionNode)!;
		StructureLength sectionLength = AttributeParseLength(sectionNode) ?? StructureLength.Null;
		bool sectionIsBigEndian = AttributeParseIsBigEndian(sectionNode) ?? isParentBigEndian;

		// The fields are a deferred Select over the child nodes, so each ParseField runs only when
		// the container enumerates the sequence.
		if (sectionTagName == SectionTagContainer)
		{
			// get the child nodes and convert to fields
			IEnumerable<PacketField> fields = sectionNode.ChildNodes.Cast<XmlNode>()
			                                                  .Select(node => ParseField(node, sectionIsBigEndian));

			// create new packet section from provided fields
			return new PacketContainerSection(sectionName, sectionLength, fields, sectionIsBigEndian)
				{ IsBigEndian = sectionIsBigEndian };
		}

		// A payload section reads no child nodes. Only its name, length and endianness are taken
		// from the element.
		if (sectionTagName == SectionTagPayload)
		{
			// Create new instance of payload section
			return new PacketPayloadSection(sectionName, sectionLength, sectionIsBigEndian);
		}

		// Unknown element names are rejected, so every child of the format node must be a Section
		// or a Payload element.
		throw new InvalidOperationException("Invalid section tag: " + sectionTagName);
    }

    /// <summary>
    /// Yields one section for each child of the PacketFormat node, in document order.
    /// session.Parameters.IsBigEndian is the default endianness that each section, and through it
    /// each field, inherits.
    /// </summary>
    protected override IEnumerable<PacketSection> ExtractSections(PacketDefinitionParserSession sessionBase)
    {
        PacketDefinitionParserSessionXml? session = sessionBase as PacketDefinitionParserSessionXml;
        XmlNode nodeFormat = session.NodePacketFormat;

        // Parse packet format child nodes by their tag names
        foreach (XmlNode node in nodeFormat.ChildNodes.Cast<XmlNode>())
        {
            // Each child is parsed only as the enumeration reaches it, so an invalid element
            // throws at that point.
            PacketSection? section = ParseSection(node, session.Parameters.IsBigEndian);
            if (section == null) { throw new InvalidOperationException(); }

            yield return section;
        }
    }

    #endregion
}
