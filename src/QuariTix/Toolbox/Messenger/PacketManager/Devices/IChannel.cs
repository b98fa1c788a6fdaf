/*
 * Channel contract: an identifying object plus start and stop operations.
 */
namespace QuariTix.Toolbox.Messenger.PacketManager.Devices;

public interface IChannel {
    object Identifier {
        get;
    }
    void Start();
    void Stop();

}
