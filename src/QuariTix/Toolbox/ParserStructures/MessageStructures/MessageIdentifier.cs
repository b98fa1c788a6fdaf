/*
 * Immutable string holders used to identify messages: MessageIdentifier keeps one field string,
 * TypeIdentifier adds optional request and response strings, ChannelIdentifier adds an optional
 * broadcast string, and EnvelopeIdentifier pairs a message string with a protocol string. Every
 * property has a private setter and is assigned only in a constructor, so values cannot change
 * after construction.
 */
using QuariTix.Toolbox.PacketStructures.FieldBase;
using QuariTix.Toolbox.PacketStructures.Fields;
using QuariTix.Toolbox.BaseStructures.MessengerUtilities;

namespace QuariTix.Toolbox.ParserStructures.MessageStructures
{
    public class MessageIdentifier
    {
        public string Field { get; private set; }

        public MessageIdentifier(string field)
        {
            Field = field;
        }
    }

    public class TypeIdentifier
    {
        public string Field { get; private set; }
        public string? Request { get; private set; }
        public string? Response { get; private set; }

        /// <summary>
        /// Chains to the full constructor, leaving both Request and Response null.
        /// </summary>
        public TypeIdentifier(string field)
            :this(field, null, null)
        { }

        /// <summary>
        /// Request and Response may each be null independently of the other.
        /// </summary>
        public TypeIdentifier(string field, string? request, string? response)
        {
            Field = field;
            Request = request;
            Response = response;
        }
    }

    public class ChannelIdentifier
    {
        public string Field { get; private set; }
        public string? Broadcast { get; private set; }


        /// <summary>
        /// Chains to the full constructor, leaving Broadcast null.
        /// </summary>
        public ChannelIdentifier(string field)
            : this(field, null)
        { }

        public ChannelIdentifier(string field, string? broadcast)
        {
            Field = field;
            Broadcast = broadcast;
        }
    }

    public class EnvelopeIdentifier
    {
        public string Message { get; private set; }
        public string Protocol { get; private set; }


        public EnvelopeIdentifier(string message, string protocol)
        {
            Message = message;
            Protocol = protocol;
        }
    }
}
