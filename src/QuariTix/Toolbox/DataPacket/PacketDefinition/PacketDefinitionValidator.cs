/*
 * Base for definition-file validators: construction opens the file for reading, and Dispose closes
 * that stream. Subclasses supply Validate.
 */
namespace QuariTix.Toolbox.DataPacket.PacketDefinition;

public abstract class PacketDefinitionValidator : IDisposable
{
    private bool _isDisposed;

    public FileStream Stream { get; }

    public PacketDefinitionValidator( string definitionFilePath )
    {
        Stream = File.OpenRead( definitionFilePath );
    }

    /// <summary>
    /// The _isDisposed guard makes repeated calls close the stream only once. The stream is touched
    /// only when disposing is true.
    /// </summary>
    protected virtual void Dispose( bool disposing )
    {
        if( _isDisposed )
        {
            return;
        }

        if( disposing )
        {
            Stream?.Dispose();
        }

        _isDisposed = true;
    }

    public void Dispose()
    {
        Dispose( true );
        GC.SuppressFinalize( this );
    }
    
    public abstract void Validate();
}
