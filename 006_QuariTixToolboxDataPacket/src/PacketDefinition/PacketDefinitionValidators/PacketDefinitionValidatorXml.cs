using System.Xml;

namespace QuariTix.Toolbox.DataPacket.PacketDefinition.PacketDefinitionValidators;

public sealed class PacketDefinitionValidatorXml : PacketDefinitionValidator
{
    private const string NodeNamePacketDefinition = "PacketDefinition";
    private const string NodeNamePacketValidators = "PacketValidators";
    private const string NodeNameChecksumAlgorithms = "PacketChecksumAlgorithms";
    private const string NodeNamePacketFormat = "PacketFormat";

    private readonly XmlReader   _xmlReader;
    private readonly XmlDocument _xmlDocument;
    private          bool        _isDisposed;

    public XmlNode NodePacketValidators { get; private set; }

    public XmlNode NodeChecksumAlgorihms { get; private set; }

    public PacketDefinitionValidatorXml( string definitionFilePath ) : base( definitionFilePath )
    {
        // CloseInput false leaves closing Stream to the base Dispose. Comments are skipped.
        _xmlReader = XmlReader.Create(
            Stream,
            new XmlReaderSettings
            {
                IgnoreComments = true, Async = false, CloseInput = false
            }
        );

        _xmlDocument = new XmlDocument();
        // The whole file is parsed here, so malformed XML throws in the constructor, before
        // Validate runs.
        _xmlDocument.Load( _xmlReader );
    }
    
    private void ValidatePacketFormat()
    {
        // An absolute path, so the root element must be PacketDefinition. Only the first
        // PacketFormat child is found.
        var node = _xmlDocument.DocumentElement?.SelectSingleNode($"/{NodeNamePacketDefinition}/{NodeNamePacketFormat}");
        if( node is null )
        {
            throw new PacketDefinitionValidatorException( "Packet format is null" );
        }
    }

    private void ValidateChecksumAlgorithms()
    {
        var nodeChecksumAlgorithms = _xmlDocument.DocumentElement?.SelectSingleNode($"/{NodeNamePacketDefinition}/{NodeNameChecksumAlgorithms}");
    }

    private void ValidatePacketValidators()
    {
        var nodePacketValidators = _xmlDocument.DocumentElement?.SelectSingleNode($"/{NodeNamePacketDefinition}/{NodeNamePacketValidators}");
    }

    public override void Validate()
    {
        // These stay null until Validate runs, or when a section is absent. They are set before
        // the format check, so they are filled even when that check throws.
        NodePacketValidators = _xmlDocument.DocumentElement?.SelectSingleNode($"/{NodeNamePacketDefinition}/{NodeNamePacketValidators}");
        NodeChecksumAlgorihms = _xmlDocument.DocumentElement?.SelectSingleNode($"/{NodeNamePacketDefinition}/{NodeNameChecksumAlgorithms}");
        
        ValidatePacketFormat();
        ValidateChecksumAlgorithms();
        ValidatePacketValidators();
    }
}
