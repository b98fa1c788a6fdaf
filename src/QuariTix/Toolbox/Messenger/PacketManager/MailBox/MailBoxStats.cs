/*
 * A struct, so MailBox.GetStats returns a copy of the counters.
 */
namespace QuariTix.Toolbox.Messenger.PacketManager.MailBox
{
  public struct MailBoxStats
  {
    public int Received { get; set; }
    public int Lost { get; set; }
  }
}
