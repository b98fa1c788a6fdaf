using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using QuariTix.Toolbox.BaseStructures;
using QuariTix.Toolbox.FileTypes;
using QuariTix.Toolbox.PacketStructures;
using QuariTix.Toolbox.PacketStructures.PacketUtilities;
using QuariTix.Toolbox.PacketStructures.Sections;
using QuariTix.Toolbox.PacketStructures.PacketValidators;
using PacketValidator = QuariTix.Toolbox.PacketStructures.PacketValidators.PacketValidator;
using QuariTix.Toolbox.Extensions;

namespace QuariTix.Toolbox.DataPacket.PacketDefinition
{
    /// <summary>
    /// A class that parses a packet definition file and creates an in-memory packet definition file object
    /// that encapsulates the same content present in the packet definition file. The main responsibilities of
    /// this class are to parse the appropriate packet definition file and to register the validator types 
    /// for various packet structures that will be used to validate packet.
    /// </summary>
    /// <seealso cref="PacketFormat"/>
    public abstract class PacketDefinitionParser
    {
        /// <summary>
        /// The list of possible validator types that can be defined in the packet definition file.
        /// </summary>
        /// <seealso cref="Toolbox.PacketStructures.PacketValidators.PacketValidatorSync"/>
        /// <seealso cref="Toolbox.PacketStructures.PacketValidators.PacketValidatorChecksum"/>
        public enum ValidatorType
        {
            /// <summary>
            /// The packet validator is unknown.
            /// </summary>
            None,

            /// <summary>
            /// The packet validator is a synchronization sequence validator.
            /// </summary>
            /// <seealso cref="Toolbox.PacketStructures.PacketValidators.PacketValidatorSync"/>
            Sync,

            /// <summary>
            /// The packet validator is a checksum validator.
            /// </summary>
            /// <seealso cref="Toolbox.PacketStructures.PacketValidators.PacketValidatorChecksum"/>
            Checksum
        }

        /// <summary>
        /// Defines the possible packet length types when defining the packet format.
        /// </summary>
        /// <seealso cref="Toolbox.PacketStructures.PacketUtilities.PacketLength"/>
        public enum LengthType
        {
            /// <summary>
            /// The packet length type is unknown.
            /// </summary>
            None,

            /// <summary>
            /// The packet length type references a payload field whose value is used for its length.
            /// </summary>
            FieldValue
        }

        /// <summary>
        /// Defines the possible packet checksum types when defining the packet format.
        /// </summary>
        public enum ChecksumType
        {
            /// <summary>
            /// The packet checksum type is unknown.
            /// </summary>
            None,

            /// <summary>
            /// The packet checksum is a CRC checksum.
            /// </summary>
            CRC,

            /// <summary>
            /// The packet checksum is a Mod256 checksum.
            /// </summary>
            MOD256,

            /// <summary>
            /// The packet checksum  is an XOR checksum.
            /// </summary>
            XOR,

            /// <summary>
            /// The packet checksum is a LRC checksum.
            /// </summary>
            LRC,

            /// <summary>
            /// The packet checksum is a SUM checksum.
            /// </summary>
            SUM
        }

        /// <summary>
        /// The RegEx pattern that is used to determine if a string has the basic word format.
        /// </summary>
        protected static readonly Regex RegexPatternWord =
            new Regex(@"(?<=^\[)(?<word>[\w\t ]+)(?:,(?<word>[\w\t ]+))*(?=\]$)|(?<word>^[\w\t ]+$)", RegexOptions.Compiled);

        /// <summary>
        /// The RegEx pattern that is used to determine if a string contains an integer, unsigned or signed.
        /// </summary>
        protected static readonly Regex RegexPatternInteger =
            new Regex(@"(?<=^\[\s*)(?:(?<integer>0[xX][a-fA-F0-9]+|[\+|-]?\d+)\s*)(?:,\s*(?<integer>0[xX][a-fA-F0-9]+|[\+|-]?\d+)\s*)*(?=\s*\]$)|^(?<integer>0[xX][a-fA-F0-9]+|[\+|-]?\d+)$",
                RegexOptions.Compiled);

        /// <summary>
        /// The RegEx pattern that is used to determine if a string contains an array is a specific format which consists of an array of integers.
        /// </summary>
        /// <remarks>Example: { 0x10, -20, 10, 5 }.</remarks>
        protected static readonly Regex RegexPatternArray =
            new Regex(
                @"(?<=^\[\s*)(?<array>\{(?:\s*(?:0[xX][a-fA-F0-9]+|[\+|-]?\d+)\s*)(?:,\s*(?:0[xX][a-fA-F0-9]+|[\+|-]?\d+)\s*)*\})(?:\s*)(?:,\s*(?<array>\{(?:\s*(?:0[xX][a-fA-F0-9]+|[\+|-]?\d+)\s*)(?:,\s*(?:0[xX][a-fA-F0-9]+|[\+|-]?\d+)\s*)*\}))*(?=\s*\]$)|(?<array>^\{(?:\s*(?:0[xX][a-fA-F0-9]+|[\+|-]?\d+)\s*)(?:,\s*(?:0[xX][a-fA-F0-9]+|[\+|-]?\d+)\s*)*\}$)",
                RegexOptions.Compiled);

        /// <summary>
        /// The RegEx pattern that is used to determine if a string contains a data type and optionally its length in bits.
        /// </summary>
        /// <remarks>Example: uint8[8], uint8, int64.</remarks>
        protected static readonly Regex RegexPatternDataType =
            new Regex(@"^(?<name>\w+)(?:\[\s*(?<length>(?:0[xX][a-fA-F0-9]+|[\+|-]?\d+)?)\s*\])?$", 
                RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.NonBacktracking);

        /// <summary>
        /// The RegEx pattern that is used to determine if a string contains a range format.
        /// </summary>
        /// <remarks>Example: [0x1000 .. 0x5500], [100 .. 500], [-200 .. 200].</remarks>
        protected static readonly Regex RegexPatternRange =
            new Regex(@"(?<=^\[\s*)(?<lower>(?:0[xX][a-fA-F0-9]+|[\+|-]?\d+)?)(?:\s*\.\.\s*)(?<upper>(?:0[xX][a-fA-F0-9]+|[\+|-]?\d+)?)(?=\s*\]$)",
                RegexOptions.Compiled);

        /// <summary>
        /// Defines the default (unmodified) packet format options.
        /// </summary>
        protected static readonly PacketFormatParameters PacketFormatOptionsDefault = new()
        {
            IsBigEndian = false
        };

        /// <summary>
        /// Gets the packet definition file type that is managed by this packet definition parser.
        /// </summary>
        protected FileType FileType { get; }

        /// <summary>
        /// The type of the session object (derived type of <see cref="PacketDefinitionParserSession"/>).
        /// </summary>
        protected Type SessionType { get; }

        /// <summary>
        /// The type of the validator object (derived type of <see cref="PacketDefinitionValidator"/>).
        /// </summary>
        protected Type VerifierType { get; }

        /// <summary>
        /// The name of the header section in the packet definition file.
        /// </summary>
        public const string SectionNameHeader = "Header";

        /// <summary>
        /// The name of the payload section in the packet definition file.
        /// </summary>
        public const string SectionNamePayload = "Payload";

        /// <summary>
        /// The name of the footer section in the packet definition file.
        /// </summary>
        public const string SectionNameFooter = "Footer";

        /// <summary>
        /// Provides a set of static (Shared in Visual Basic) methods for creating instance of <see cref="PacketDefinitionParser"/>-derived classes.
        /// </summary>
        public static class Factory
        {
            /// <summary>
            /// Every public, concrete PacketDefinitionParser type found at type initialisation; the
            /// list stays fixed for the life of the process.
            /// </summary>
            private static readonly IReadOnlyCollection<Type> _packetDefinitionParserTypes;

            /// <summary>
            /// Filled once by the static constructor, keyed by parser type, with the extensions
            /// each parser's FileType reports. Building it creates one throwaway instance per
            /// parser type, so every parser constructor runs during the type initialisation of
            /// Factory. An exception there surfaces as a TypeInitializationException on any later
            /// use of Factory.
            /// </summary>
            private static readonly IDictionary<Type, ICollection<string>> _packetDefinitionParserTypesFileExtensions;

            /// <summary>
            /// Initializes all the static members of this class.
            /// </summary>
            static Factory()
            {
                // Only public, concrete types in assemblies already loaded when Factory is first
                // used are found; a parser in an assembly loaded later is never offered by
                // GetParser. Abstract types, this class included, are skipped because Activator
                // cannot create them.
                _packetDefinitionParserTypes = AppDomain.CurrentDomain.GetAssemblies()
                    .SelectMany(domainAssembly => domainAssembly.GetExportedTypes(),
                        (domainAssembly, assemblyType) => new { domainAssembly, assemblyType })
                    .Where(x => typeof(PacketDefinitionParser).IsAssignableFrom(x.assemblyType) &&
                                x.assemblyType.IsAbstract == false)
                    .Select(x => x.assemblyType).ToList();

                // Creates an instance of each PacketDefinitionParser type just to extract its list of
                // supported packet definition files. This instance will be subsequently discared.
                _packetDefinitionParserTypesFileExtensions = 
                    _packetDefinitionParserTypes.Select(parserType => new 
                        { parserType, packetDefinitionParser = CreateInstance(parserType) })
                    .Where(pair => pair.packetDefinitionParser != null)
                    .Select(pair => new
                        { pair.parserType, fileExtensions = pair.packetDefinitionParser!.FileType.SupportedExtensions })
                    .ToDictionary(pair => pair.parserType, pair => (ICollection<string>)pair.fileExtensions.ToList());
            }

            /// <summary>
            /// Creates an instance of a <see cref="PacketDefinitionParser"/>-derived type based on the file type.
            /// </summary>
            /// <param name="parserType">The type of the parser to create.</param>
            /// <returns>The newly created instance of type <see cref="PacketDefinitionParser"/> or <c>null</c> if again cannot be successfully created.</returns>
            /// <exception cref="ArgumentException">If the given type is not derived from the <see cref="PacketDefinitionParser"/> class.</exception>
            private static PacketDefinitionParser CreateInstance(Type parserType)
            {
                // The types GetParser passes in are already filtered on this condition, so this
                // check only matters for other callers.
                if (typeof(PacketDefinitionParser).IsAssignableFrom(parserType) == false)
                    throw new ArgumentException($"Given type is not derived from the {nameof(PacketDefinitionParser)} class.", nameof(parserType));

                // The type needs a public parameterless constructor. An exception thrown by the
                // constructor, such as the one for a missing PacketDefinitionParserAttribute,
                // reaches the caller wrapped in a TargetInvocationException.
                return (PacketDefinitionParser)Activator.CreateInstance(parserType);
            }

            /// <summary>
            /// Creates an instance of a <see cref="PacketDefinitionParser"/>-derived type based on the specified generic type parameter.
            /// </summary>
            /// <typeparam name="T">The type of the <see cref="PacketDefinitionParser"/>-derived class generate an instance from.</typeparam>
            /// <returns>The newly created instance of the specified type.</returns>
            /// <exception cref="ArgumentException">If the given type argument is not derived from the <see cref="PacketDefinitionParser"/> class.</exception>
            public static PacketDefinitionParser GetParser<T>() where T : PacketDefinitionParser, new() 
                => (PacketDefinitionParser)Activator.CreateInstance(typeof(T));

            /// <summary>
            /// Creates an instance of the first <see cref="PacketDefinitionParser"/>-derived type that can manage a specific packet definition file.
            /// </summary>
            /// <param name="definitionFilePath">The path of the packet definition file to locate an parser object from.</param>
            /// <returns>The newly created instance of <see cref="PacketDefinitionParser"/>.</returns>
            /// <exception cref="ArgumentException">If no instance of the parser can be found or if the packet definition file is incomplete.</exception>
            /// <exception cref="InvalidOperationException">If there are two instances of the same parser exist.</exception>
            public static PacketDefinitionParser GetParser(string definitionFilePath)
            {
                // The query is deferred, so the Any, Skip(1).Any and First calls below each run it
                // again. Every run creates a new instance of each parser type and calls CanParse
                // on the file again, so the parser returned is a fresh instance rather than one
                // already tested.
                IEnumerable<PacketDefinitionParser> parsers = _packetDefinitionParserTypes
                    .Select(CreateInstance)
                    .Where(parser => parser != null && parser.CanParse(definitionFilePath));

                // No parser type accepted the file, either because each CanParse returned false or
                // because no parser type was found at start-up.
                if (!parsers.Any())
                    throw new ArgumentException($"There are no instance of {nameof(PacketDefinitionParser)} that can be used with this packet definition file.", nameof(definitionFilePath));

                // Skip(1).Any stops at the second match, so ambiguity is detected without testing
                // every remaining parser. Two or more matches are an error rather than a choice,
                // so each file must be claimed by exactly one parser; the generic GetParser
                // bypasses this check.
                if (parsers.Skip(1).Any())
                    throw new InvalidOperationException($"There are multiple instances of {nameof(PacketDefinitionParser)} that can be used with this packet definition file. Use the generic version of the {nameof(GetParser)} function instead by specifying the exact parser type.");

                return parsers.First();
            }
        }

        /// <summary>
        /// Checks the file type of the packet definition file and invokes the derived class's
        /// <see cref="CanParse"/> method to verify if the provided packet definition file can
        /// be parsed (used) with this parser type.
        /// </summary>
        /// <param name="definitionFilePath">The path of the packet definition file to check.</param>
        /// <returns>
        /// <c>true</c> if the packet file is valid and it can be parsed by this parser, <c>false</c> otherwise.
        /// </returns>
        protected virtual bool CanParse(string definitionFilePath)
        {
            // The default check is delegated to the FileType built from the attribute's extension.
            // GetParser calls this on every parser type for the same file, and an exception here
            // escapes GetParser and ends the search. A parser that does not own the file has to
            // return false instead of throwing.
            return FileType.Validate(definitionFilePath, true);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PacketDefinitionParser"/> class.
        /// </summary>
        /// <remarks>The derived class must:
        /// <list type="bullet">
        /// <item>be decorated with the <see cref="PacketDefinitionParserAttribute"/> attribute,</item>
        /// <item>the session type must be derived from <see cref="Toolbox.DataPacket.PacketDefinition.PacketDefinitionParserSession"/>, and </item>
        /// <item>the validator type must be derived from <see cref="Toolbox.DataPacket.PacketDefinition.PacketDefinitionValidator" />.</item>
        /// </list>
        /// </remarks>
        /// <exception cref="InvalidOperationException">If any of the mentioned conditions are not met.</exception>
        protected PacketDefinitionParser()
        {
            // GetType() is the runtime derived type, so the attribute is read from the concrete
            // parser. Ancestors are searched too, so a class deriving from a decorated parser
            // picks up its attribute. AllowMultiple is false, so at most one attribute can be
            // found.
            var attribute = (PacketDefinitionParserAttribute)Attribute.GetCustomAttribute(GetType(),
                typeof(PacketDefinitionParserAttribute));

            if (attribute == null)
                throw new InvalidOperationException($"Class {nameof(PacketDefinitionParser)} must have the attribute {nameof(PacketDefinitionParserAttribute)}");

            var extension = attribute.PreferredExtension;
            var sessionType = attribute.SessionType;
            var validatorType = attribute.ValidatorType;

            // The extension is mandatory because FileType is built from it below.
            if (extension == null)
                throw new InvalidOperationException(
                    $"{nameof(PacketDefinitionParserAttribute)} attribute of the class {nameof(PacketDefinitionParser)} must have an extension specified.");

            // Both types are created by reflection in Begin, so they must be present. The casts
            // there need the session type to derive from PacketDefinitionParserSession and the
            // validator type to derive from PacketDefinitionValidator.
            if (sessionType == null) throw new InvalidOperationException();
            if (validatorType == null) throw new InvalidOperationException();

            // An extension that FileType.CreateInstance does not recognise still yields a file
            // type: a custom one whose predicate accepts every input. So such a parser is not
            // rejected at construction.
            FileType = FileType.CreateInstance(extension) ?? FileType.CreateInstanceCustom(extension, _ => true);
            SessionType = sessionType;
            VerifierType = validatorType;
        }

        /// <summary>
        /// Begins the parsing process and returns a new packet definition parser session.
        /// </summary>
        /// <param name="definitionFilePath">The path of the packet definition file to parse.</param>
        /// <returns>A new instance of <see cref="PacketDefinitionParserSession"/> that encapsulates the session information for this parsing session.</returns>
        /// <exception cref="PacketDefinitionParserException">If an errors occurs during the parsing process.</exception>
        /// <seealso cref="PacketDefinitionParserSession"/>
        public PacketDefinitionParserSession Begin(string definitionFilePath)
        {
            // Validation runs to completion before any session is created, and the using block
            // disposes the validator even when Validate throws. A file that fails validation never
            // reaches BeginParsing.
            using (var verifier = CreateValidator(definitionFilePath))
            {
                // Not all parsers need a validator (e.g. XML due to the XSD).
                verifier?.Validate();
            }

            // A null session ends Begin with InvalidOperationException before BeginParsing is
            // called.
            var session = CreateSession(definitionFilePath);
            if (session == null)
                throw new InvalidOperationException();

            // The options BeginParsing returns are stored on the session, and the caller continues
            // with the value SetPacketFormatOptions returns. ParseStructures and End are separate
            // calls the caller makes afterwards on that session.
            return session.SetPacketFormatOptions(BeginParsing(session));
        }

        /// <summary>
        /// Parses the specified packet definition session to extract the packet sections, checksum types, 
        /// validators and lengths.
        /// </summary>
        /// <param name="session">The <see cref="PacketDefinitionParserSession"/> to parse.</param>
        /// <returns>The modified packet definition parser session.</returns>
        /// <exception cref="PacketDefinitionParserException">If an error occurred while parsing the packet definition file.</exception>
        public PacketDefinitionParserSession ParseStructures(PacketDefinitionParserSession session)
        {
            // Each extractor is called only after the previous Register call has returned, because
            // the argument of a chained call is evaluated after its receiver. So the checksum,
            // validator and length extractors run on a session that already holds the sections.
            // The chain needs every Register method to return a session to continue on.
            return session
                    .RegisterSections(ExtractSections(session))
                    .RegisterChecksumAlgorithms(ExtractChecksumAlgorithms(session))
                    .RegisterValidators(ExtractValidators(session))
                    .RegisterLengths(ExtractLengths(session));
        }

        /// <summary>
        /// Completes the parsing of the specified packet definition parser session.
        /// </summary>
        /// <param name="session">The <see cref="PacketDefinitionParserSession"/> to complete the parsing of.</param>
        /// <returns>A new instance of <see cref="PacketFormat"/> that encapsulates the packet definition that was parsed.</returns>
        /// <exception cref="PacketDefinitionParserException">If an errors occurs during the completion of the process.</exception>
        public PacketFormat End(PacketDefinitionParserSession session)
        {
            // End does not call ParseStructures itself. CreatePacketFormat sees only what the
            // caller has already registered on the session, after the parser's own teardown.
            EndParsing(session);
            return session.CreatePacketFormat();
        }

        /// <summary>
        /// Called to perform any pre-parsing initialization based on the packet definition file.
        /// </summary>
        /// <param name="session">The <see cref="PacketDefinitionParserSession"/> to initialize.</param>
        /// <returns>A <see cref="PacketFormatParameters"/> object that determines the packet format options.</returns>
        /// <exception cref="PacketDefinitionParserException">If the packet definition is malformed.</exception>
        protected abstract PacketFormatParameters BeginParsing(PacketDefinitionParserSession session);

        /// <summary>
        /// Extracts the packet sections from a packet definition file.
        /// </summary>
        /// <param name="session">The <see cref="PacketDefinitionParserSession"/> to parse.</param>
        /// <returns>An enumeration of <see cref="PacketSection"/> objects.</returns>
        /// <exception cref="PacketDefinitionParserException">If the packet definition file is malformed.</exception>
        /// <seealso cref="PacketSection"/>
        protected abstract IEnumerable<PacketSection> ExtractSections(PacketDefinitionParserSession session);

        /// <summary>
        /// Extracts the packet length definitions from a packet definition file.
        /// </summary>
        /// <param name="session">The <see cref="PacketDefinitionParserSession"/> to parse.</param>
        /// <returns>An enumeration of <see cref="PacketLength"/> objects.</returns>
        /// <exception cref="PacketDefinitionParserException">If the packet definition file is malformed.</exception>
        /// <seealso cref="PacketLength"/>
        protected abstract IEnumerable<PacketLength> ExtractLengths(PacketDefinitionParserSession session);

        /// <summary>
        /// Extracts the packet validators from a packet definition file.
        /// </summary>
        /// <param name="session">The <see cref="PacketDefinitionParserSession"/> to parse.</param>
        /// <returns>An enumeration of <see cref="PacketValidator"/> objects.</returns>
        /// <exception cref="PacketDefinitionParserException">If the packet definition file is malformed.</exception>
        /// <seealso cref="PacketValidator"/>
        protected abstract IEnumerable<PacketValidator> ExtractValidators(PacketDefinitionParserSession session);

        /// <summary>
        /// Extracts the checksum algorithms from a packet definition file.
        /// </summary>
        /// <param name="session">The <see cref="PacketDefinitionParserSession"/> to parse.</param>
        /// <returns>An enumeration of <see cref="PacketChecksumAlgorithm"/> objects.</returns>
        /// <exception cref="PacketDefinitionParserException">If the packet definition file is malformed.</exception>
        /// <seealso cref="PacketChecksumAlgorithm"/>
        /// <seealso cref="PacketValidatorChecksum"/>
        protected abstract IEnumerable<PacketChecksumAlgorithm> ExtractChecksumAlgorithms(
            PacketDefinitionParserSession session);

        /// <summary>
        /// Paerforms teardown procedures on the packet definition file and allow modifications to the packet definition (<see cref="PacketFormat"/>) if needed.
        /// </summary>
        /// <param name="session">The <see cref="PacketDefinitionParserSession"/> to tear down.</param>
        /// <exception cref="PacketDefinitionParserException">If the packet definition file is malformed.</exception>
        protected abstract void EndParsing(PacketDefinitionParserSession session);

        /// <summary>
        /// Creates an instance of a packet definition validator.
        /// </summary>
        /// <param name="definitonFilePath">The file path of the packet definition file to create the parser for.</param>
        /// <returns>A new instance of a <see cref="PacketDefinitionValidator"/>-derived class.</returns>
        private PacketDefinitionValidator CreateValidator(string definitonFilePath)
        {
            // VerifierType needs a public constructor that takes the file path as its only
            // argument; without one, Activator throws MissingMethodException.
            return (PacketDefinitionValidator)Activator.CreateInstance(VerifierType, definitonFilePath);
        }

        /// <summary>
        /// Creates an instance of a packet definition session.
        /// </summary>
        /// <param name="definitionFilePath">The file path of the packet definition file to parse.</param>
        /// <returns>A new instance of a <see cref="PacketDefinitionParserSession"/>-derived class.</returns>
        private PacketDefinitionParserSession CreateSession(string definitionFilePath)
        {
            // SessionType needs a public constructor that takes the file path as its only
            // argument; without one, Activator throws MissingMethodException.
            return (PacketDefinitionParserSession)Activator.CreateInstance(SessionType, definitionFilePath);
        }
    }

    /// <summary>
    /// An attribute that must decorate every <see cref="PacketDefinitionParser"/>-derived class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class PacketDefinitionParserAttribute : Attribute
    {
        /// <summary>
        /// Gets the name of the packet definition parser (packet format).
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the preferred packet definition file extension.
        /// </summary>
        public string PreferredExtension { get; }

        /// <summary>
        /// Gets the <see cref="Type"/> of the session object the <see cref="PacketDefinitionParser"/>-derived class is expecting.
        /// </summary>
        public Type SessionType { get; }

        /// <summary>
        /// Gets the <see cref="Type"/> of the validator object the <see cref="PacketDefinitionParser"/>-derived class is expecting.
        /// </summary>
        public Type ValidatorType { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PacketDefinitionParserAttribute"/> class.
        /// </summary>
        /// <param name="name">The name of the packet definition parser.</param>
        /// <param name="extension">The preferred extension of the packet definition file to parse.</param>
        /// <param name="typeSession">The type of the <see cref="PacketDefinitionParserSession"/>-derived object the <see cref="PacketDefinitionParser"/>-derived class is expecting.</param>
        /// <param name="typeValidator">The type of the <see cref="PacketDefinitionValidator"/>-derived object the <see cref="PacketDefinitionParser"/>-derived class is expecting.</param>
        public PacketDefinitionParserAttribute(string name, string extension, Type typeSession, Type typeValidator)
        {
            // No values are checked here. The PacketDefinitionParser constructor rejects a null
            // extension, session type or validator type, and Name is never checked.
            Name = name;
            PreferredExtension = extension;
            SessionType = typeSession;
            ValidatorType = typeValidator;
        }
    }

    /// <summary>
    /// Defines the exception that is thrown by the packet definition file parsers. 
    /// Those include: <see cref="PacketDefinitionParser"/>-derived type and <see cref="PacketDefinitionValidator"/>-derived types.
    /// </summary>
    public class PacketDefinitionParserException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PacketDefinitionParserException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public PacketDefinitionParserException(string message = "")
            : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="PacketDefinitionParserException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="inner">The exception that is the cause of the current exception.</param>
        public PacketDefinitionParserException(string message, Exception inner)
            : base(message, inner) { }
    }

    /// <summary>
    /// Defines the exception that is thrown by the packet definition file validators when a problem occurs
    /// during the execution of the validator. See <see cref="PacketDefinitionValidator"/>.
    /// </summary>
    public class PacketDefinitionValidatorException : PacketDefinitionParserException, IUserFacingException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PacketDefinitionValidatorException"/> class.
        /// </summary>
        /// <param name="message">The user-friendly message that describes the error.</param>
        public PacketDefinitionValidatorException(string message = "Packet definition failed validation.")
            : base(message)
        { }
    }

    /// <summary>
    /// Defines the exception that is thrown by the packet definition file parsers when a problem occurs
    /// during the parsing of the packet checksum data. See <see cref="PacketDefinitionParser"/>.
    /// </summary>
    public class PacketDefinitionParserChecksumException : PacketDefinitionParserException, IUserFacingException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PacketDefinitionParserChecksumException"/> class.
        /// </summary>
        /// <param name="message">The user-friendly message that describes the error.</param>
        public PacketDefinitionParserChecksumException(string message = "The packet checksum definition is invalid.")
            : base(message)
        { }
    }

    /// <summary>
    /// Defines the exception that is thrown by the packet definition file parsers when a problem occurs
    /// during the parsing of the packet validator data. See <see cref="PacketDefinitionParser"/>.
    /// </summary>
    public class PacketDefinitionParserValidatorException : PacketDefinitionParserException, IUserFacingException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PacketDefinitionParserValidatorException"/> class.
        /// </summary>
        /// <param name="message">The user-friendly message that describes the error.</param>
        public PacketDefinitionParserValidatorException(string message = "The packet validator definition is invalid.")
            : base(message)
        { }
    }

    /// <summary>
    /// Defines the exception that is thrown by the packet definition file parsers when a problem occurs
    /// during the parsing of the packet length data. See <see cref="PacketDefinitionParser"/>.
    /// </summary>
    public class PacketDefinitionParserLengthException : PacketDefinitionParserException, IUserFacingException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PacketDefinitionParserLengthException"/> class.
        /// </summary>
        /// <param name="message">The user-friendly message that describes the error.</param>
        public PacketDefinitionParserLengthException(string message = "The packet length definition is invalid.")
            : base(message)
        { }
    }
}
