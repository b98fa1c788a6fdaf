using System;
using System.IO;
using System.Xml;

namespace QuariTix.Toolbox.DataPacket.PacketDefinition.PacketDefinitionParsers;

/// <summary>
/// Packet Definition Language parser session for XML file.
/// </summary>
internal sealed class PacketDefinitionParserSessionXml :
                                        PacketDefinitionParserSession
{
    #region Fields

    /// <summary>
    /// XML file reader instance.
    /// </summary>
    private readonly XmlReader _xmlReader;
    
    /// <summary>
    /// An instance of <see cref="XmlDocument"/>
    /// </summary>
    private readonly XmlDocument _xmlDocument;
    
    /// <summary>
    /// Object dispose flag.
    /// </summary>
    private bool _isDisposed;

    #endregion

    #region Properties

    /// <summary>
    /// Gets the <see cref="XmlNode"/> instance of
    /// the input packet lengths.
    /// </summary>
    public XmlNode? NodePacketLengths { get; }
    
    /// <summary>
    /// Gets the <see cref="XmlNode"/> instance of
    /// the input packet validators.
    /// </summary>
    public XmlNode? NodePacketValidators { get; }
    
    /// <summary>
    /// Gets the <see cref="XmlNode"/> instance of
    /// the input checksum algorithms.
    /// </summary>
    public XmlNode? NodeChecksumAlgorithms { get; }
    
    /// <summary>
    /// Gets a gives input packet format node object
    /// from the <see cref="_xmlDocument"/>. 
    /// </summary>
    public XmlNode NodePacketFormat { get; }

    #endregion

    #region Constructors

    /// <summary>
    /// Initializes a new instance of
    /// the <see cref="PacketDefinitionParserSessionXml"/>
    /// class that serves as a
    /// parser session for an XML verstion of
    /// the packet definition.
    /// </summary>
    /// <param name="definitionFilePath">
    /// Packet definition file path.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="definitionFilePath"/> is
    /// <c>null</c> or empty.
    /// </exception>
    /// <exception cref="PacketDefinitionParserException">
    /// Packet format node is not found.
    /// </exception>
    public PacketDefinitionParserSessionXml(string definitionFilePath)
        : base(definitionFilePath)
    {
        // CloseInput is false, so disposing this reader leaves the base session's Stream open;
        // that stream's lifetime stays with the base class.
        _xmlReader = XmlReader.Create(Stream,
                        new XmlReaderSettings()
                        {
                            IgnoreComments = true,
                            Async = false,
                            CloseInput = false
                        });

        _xmlDocument = new XmlDocument();
        // Load reads the whole file at once, so malformed XML throws here, in the constructor.
        _xmlDocument.Load(_xmlReader);

        // The paths are absolute, so they match only under a PacketDefinition root. A missing
        // optional section leaves its property null.
        NodePacketLengths =
        _xmlDocument.DocumentElement?.SelectSingleNode(
                                    "/PacketDefinition/PacketLengths");
        
        NodePacketValidators =
        _xmlDocument.DocumentElement?.SelectSingleNode(
                                    "/PacketDefinition/PacketValidators");
        
        NodeChecksumAlgorithms =
        _xmlDocument.DocumentElement?.SelectSingleNode(
                                    "/PacketDefinition/PacketChecksumAlgorithms");
        
        // Packet format is the only required section: a missing node or a root other than
        // PacketDefinition throws, and no session is created.
        NodePacketFormat =
        _xmlDocument.DocumentElement?.SelectSingleNode(
                                    "/PacketDefinition/PacketFormat") ??
                                    throw new PacketDefinitionParserException(
                                            "/PacketDefinition/PacketFormat node not found");
    }

    #endregion

    #region IDisposable

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        // This guard makes repeated Dispose calls do nothing, so the reader and the base are
        // released only once.
        if (!_isDisposed)
        {
            // The reader is released only on an explicit dispose, never from a finalizer.
            if (disposing)
            {
                _xmlReader.Dispose();
            }

            _isDisposed = true;
            base.Dispose(disposing);
        }
    }

    #endregion
}
