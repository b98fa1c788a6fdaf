namespace QuariTix.Toolbox.BaseStructures.MessengerUtilities;

/// <summary>
/// Type of message: Normal, Request or Response
/// </summary>
public enum MessageType
{
    /// <summary>
    /// Invalid message
    /// </summary>
    Null = 0,

    /// <summary>
    /// Regular (normal) message.
    /// </summary>
    Regular = 1,

    /// <summary>
    /// Message expects a response to be sent with the same sequence
    /// </summary>
    Request = 2,

    /// <summary>
    /// The response to a REQUEST message. The sequence must be the same as the request.
    /// </summary>
    Response = 3
}
