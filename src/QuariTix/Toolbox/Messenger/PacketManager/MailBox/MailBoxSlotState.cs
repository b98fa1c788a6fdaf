/*
 * A mailbox slot's state, and whether a request is waiting on or listening for responses.
 */
namespace QuariTix.Toolbox.Messenger.PacketManager.MailBox;

/// <summary>Состояния слота <see cref="MailBoxSlot"/>.</summary>
public enum MailBoxSlotState {
    Idle = 0,
    ExpectingMail,
    Timeout
}

public enum RequestState {
    NotExpecting = 0,
    WaitingResponse,
    ListeningResponse
}
