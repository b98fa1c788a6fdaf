/*
 * Provides the shared base for protocol definition parsers and the exceptions they raise. A parser
 * reads its definition from a stream or a file path, and the constructor rejects input that the
 * derived VerifyDefinitionFile does not accept. Derived classes supply the message, type and
 * channel identifiers and the protocol name, and build a ProtocolConfig from a PacketFormat.
 * Disposing lets the derived class finish reading before the stream is closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using QuariTix.Toolbox.BaseStructures;
using QuariTix.Toolbox.BaseStructures.MessengerUtilities;
using QuariTix.Toolbox.ParserStructures.MessageStructures;
using QuariTix.Toolbox.PacketStructures.Metrics;

namespace QuariTix.Toolbox.DataPacket.ProtocolDefinition
{

    /// <summary>
    /// Base for all defintion parsers (default: XML)
    /// </summary>
    ///
    public abstract class ProtocolConfigDefinitionParser : IDisposable
    {
        #region NULLABLE PROPERTIES
        /// <summary>
        /// Owned by the parser and closed in Dispose.
        /// </summary>
        protected Stream FileStream { get; private set; }
        #endregion
        #region NONPUBLIC STATIC FIELDS
        private static readonly Regex PatternDefaultValue = new Regex(
            @"(?<collection>(?<=\A\[)(.+)(?=\]\z))|(?<range>(?<=\A\()([-\+]?\d+(\.\d+)?)(,[-\+]?\d+(\.\d+)?)?(?=\)\z))",
            RegexOptions.Compiled);

        /// <summary>
        /// Matches any run of whitespace; shared by derived parsers.
        /// </summary>
        protected static readonly Regex regexPatternWhitespace = new Regex(@"\s+");

        private static readonly ICollection<Type> parsers = new List<Type>();
        #endregion

        #region METHODS - ABSTRACT
        protected abstract bool CanParse(FileInfo fileInfo);
        protected abstract bool VerifyDefinitionFile();
        protected abstract MessageIdentifier GetMessageIdentifier();
        protected abstract TypeIdentifier GetTypeIdentifier();
        protected abstract ChannelIdentifier GetChannelIdentifier();
        protected abstract string GetProtocolName();
        public abstract ProtocolConfig CreateProtocolConfig(PacketFormat format);
        protected abstract void CompleteReading();
        #endregion
        #region CONSTRUCTORS
        /// <summary>
        /// VerifyDefinitionFile runs inside this base constructor, so it executes before any
        /// derived constructor body and can only rely on FileStream having been set. A false result
        /// throws ArgumentException.
        /// </summary>
        public ProtocolConfigDefinitionParser(Stream stream)
        {
            FileStream = stream;

            if (!VerifyDefinitionFile())
                throw new ArgumentException("Invalid path: Given file has not a valid format for " + this.GetType().Name);
        }

        /// <summary>
        /// Opens the file read-only, allowing other readers, before the stream constructor runs.
        /// </summary>
        public ProtocolConfigDefinitionParser(string filePath)
            : this(FilePathToStream(filePath)) { }
        #endregion

        #region METHODS
        private static PacketDefinition.PacketDefinitionParser CreateInstance(Type parserType)
        {
            if (!typeof(PacketDefinition.PacketDefinitionParser).IsAssignableFrom(parserType))
                throw new ArgumentException("Given type is not derived from the PacketDefinitionParser class.", nameof(parserType));

            return (PacketDefinition.PacketDefinitionParser)Activator.CreateInstance(parserType);
        }
        #endregion

        #region METHODS - STATICS
        /// <summary>
        /// Constructs the XML parser whatever the file name is.
        /// </summary>
        public static ProtocolConfigDefinitionParser GetParser(string fileName)
        {
            return new ProtocolConfigParserXml(fileName);
        }

        /// <summary>
        /// Wraps the name in a FileInfo for the derived check; creating a FileInfo does not itself
        /// require the file to exist.
        /// </summary>
        public bool CanParse(string fileName) => CanParse(new FileInfo(fileName));

        /// <summary>
        /// Checks existence first, so a missing file gives an ArgumentException naming filePath
        /// rather than the FileStream error.
        /// </summary>
        private static Stream FilePathToStream(string filePath)
        {
            if (!File.Exists(filePath))
                throw new ArgumentException("Invalid path: File does not exist.", nameof(filePath));

            return new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        #endregion

        #region IDisposable Support

        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Runs once, because the flag stops later calls. Only a disposing call does cleanup,
        /// letting the derived class finish reading before the stream it reads from is closed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    CompleteReading();

                    FileStream.Close();
                }

                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }

    [Serializable]
    public class ProtocolConfigDefinitionParserException : Exception
    {
        #region CONSTRUCTORS
        public ProtocolConfigDefinitionParserException(string message = "")
          : base(message)
        {
        }

        public ProtocolConfigDefinitionParserException(string message, Exception inner)
          : base(message, inner)
        {
        }
        #endregion
    }

    /// <summary>
    /// Validation failures implement IUserFacingException while deriving from the base parser
    /// exception, so a handler catching ProtocolConfigDefinitionParserException also receives them.
    /// </summary>
    [Serializable]
    public class ProtocolConfigValidationException : ProtocolConfigDefinitionParserException, IUserFacingException
    {
        #region CONSTRUCTORS
        public ProtocolConfigValidationException(string message)
          : base(message)
        {
        }

        public ProtocolConfigValidationException(string message, Exception inner)
          : base(message, inner)
        {
        }
        #endregion
    }
}
