/*
 * Parses the definition file as XML and checks its shape under the root PacketDefinition element.
 * A PacketFormat child must exist, each child of the optional PacketChecksumAlgorithms needs name,
 * type and width, and each child of the optional PacketValidators needs name and type. The
 * constructor only wraps the base stream in a reader. Validate loads the document, stores both
 * sections in the public properties, then runs the checks, throwing
 * PacketDefinitionValidatorException at the first failure.
 */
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
        // Comments are dropped so they never show up as child nodes, which would fail the
        // attribute checks. CloseInput false leaves the stream for the base Dispose to close.
        _xmlReader = XmlReader.Create(
            Stream,
            new XmlReaderSettings
            {
                IgnoreComments = true, Async = false, CloseInput = false
            }
        );

        // The file is parsed by Validate, so a malformed file is reported there.
        _xmlDocument = new XmlDocument();
    }
    
    private void ValidatePacketFormat()
    {
        // The absolute path also requires the root element to be named PacketDefinition. Before a
        // load, DocumentElement is null, so this check fails as well.
        var node = _xmlDocument.DocumentElement?.SelectSingleNode($"/{NodeNamePacketDefinition}/{NodeNamePacketFormat}");
        if( node is null )
        {
            throw new PacketDefinitionValidatorException( "Packet format is null" );
        }
    }

    private void ValidateChecksumAlgorithms()
    {
        var nodeChecksumAlgorithms = _xmlDocument.DocumentElement?.SelectSingleNode($"/{NodeNamePacketDefinition}/{NodeNameChecksumAlgorithms}");
        // The section is optional. Each algorithm is referred to by its name and sized by its width.
        foreach( XmlNode node in nodeChecksumAlgorithms?.ChildNodes ?? EmptyNodes )
        {
            RequireAttributes( node, "name", "type", "width" );
        }
    }

    private void ValidatePacketValidators()
    {
        var nodePacketValidators = _xmlDocument.DocumentElement?.SelectSingleNode($"/{NodeNamePacketDefinition}/{NodeNamePacketValidators}");
        // A checksum validator names its algorithm; a sync validator, its expected value.
        foreach( XmlNode node in nodePacketValidators?.ChildNodes ?? EmptyNodes )
        {
            RequireAttributes( node, "name", "type" );
            // The null-forgiving accesses hold because type was just required. Matching ignores
            // case, so "sync" passes, and any other type needs nothing more.
            string type = node.Attributes!["type"]!.Value;
            if( type.Equals( "Checksum", StringComparison.OrdinalIgnoreCase ) ) RequireAttributes( node, "algorithm" );
            else if( type.Equals( "Sync", StringComparison.OrdinalIgnoreCase ) ) RequireAttributes( node, "expected" );
        }
    }

    /// <summary>
    /// An empty list taken from a fresh document, so a missing section gives zero iterations.
    /// </summary>
    private static readonly XmlNodeList EmptyNodes = new XmlDocument().ChildNodes;

    private static void RequireAttributes( XmlNode node, params string[] names )
    {
        foreach( string name in names )
        {
            // Attributes is null for non-element children such as text, so those fail on the first
            // name. For example, a validator without type reports "lacks the attribute 'type'".
            if( node.Attributes?[name] is null )
            {
                throw new PacketDefinitionValidatorException( $"<{node.Name}> in <{node.ParentNode?.Name}> lacks the attribute '{name}'" );
            }
        }
    }

    public override void Validate()
    {
        // A malformed file and a DOCTYPE, which the default reader settings prohibit, fail here.
        try
        {
            _xmlDocument.Load( _xmlReader );
        }
        catch( XmlException ex )
        {
            throw new PacketDefinitionValidatorException( $"Packet definition is not a valid XML document: {ex.Message}" );
        }

        // These are set before the checks, so they keep their nodes even if a later check throws.
        // Each is null when its section is absent.
        NodePacketValidators = _xmlDocument.DocumentElement?.SelectSingleNode($"/{NodeNamePacketDefinition}/{NodeNamePacketValidators}");
        NodeChecksumAlgorihms = _xmlDocument.DocumentElement?.SelectSingleNode($"/{NodeNamePacketDefinition}/{NodeNameChecksumAlgorithms}");
        
        ValidatePacketFormat();
        ValidateChecksumAlgorithms();
        ValidatePacketValidators();
    }
}
