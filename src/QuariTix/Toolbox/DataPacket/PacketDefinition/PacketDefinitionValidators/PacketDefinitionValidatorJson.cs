/*
 * Binds a definition file path to the base validator, which opens that file on construction.
 */
namespace QuariTix.Toolbox.DataPacket.PacketDefinition.PacketDefinitionValidators;

public sealed class PacketDefinitionValidatorJson( string definitionFilePath ) : PacketDefinitionValidator( definitionFilePath )
{
    public override void Validate()
    {
        throw new NotImplementedException();
    }
}
