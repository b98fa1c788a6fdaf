using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using QuariTix.Toolbox.BaseStructures.MessengerUtilities;
using QuariTix.Toolbox.DataLinks;
using QuariTix.Toolbox.DataPacket.PayloadDefinition;
using QuariTix.Toolbox.DataPacket.ProtocolDefinition;
using QuariTix.Toolbox.Messenger.PacketManager.Communication;
using QuariTix.Toolbox.Messenger.PacketManager.Deserializers;
using QuariTix.Toolbox.Messenger.PacketManager.Messages;
using QuariTix.Toolbox.Messenger.PacketManager.Protocols;
using QuariTix.Toolbox.PacketStructures.FieldBase;
using QuariTix.Toolbox.ParserStructures.MessageStructures;
using QuariTix.Toolbox.DataPacket.PacketDefinition;
using QuariTix.Toolbox.DataPacket;

namespace QuariTix.Toolbox.Messenger.PacketManager.Devices
{
    /// <summary>
    /// Represents a physical or logical device that contains one or more communication channels.
    /// </summary>
    public class Device
    {
        #region Members

        /// <summary>
        /// Channels are found mostly by Name through a linear scan. Names are expected to be
        /// unique, because SingleOrDefault throws on duplicates.
        /// </summary>
        private ChannelCollection<DirectCommunicatingChannel> _channels;

        /// <summary>
        /// Device-level request/response, listening, gateway adapting and response spawning helper.
        /// </summary>
        public DeviceAgent DevAgent;

        /// <summary>
        /// Name of the device.
        /// </summary>
        public string Name { get; set; }

        #endregion

        #region Constructor(s)

        /// <summary>
        /// Initializes a new instance of the <see cref="Device"/> class.
        /// </summary>
        public Device(string name)
        {
            Name = name;
            // The collection and DevAgent must exist before AddChannel runs, because it wires each
            // new communicator to DevAgent and adds to _channels.
            _channels = new ChannelCollection<DirectCommunicatingChannel>();

            DevAgent = new DeviceAgent();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Device"/> class with specified parameters and a communication link.
        /// </summary>
        /// <param name="name">Name of the device.</param>
        /// <param name="channelName">Name of the communication channel.</param>
        /// <param name="protocolName">Name of the protocol.</param>
        /// <param name="packetFormatXmlPath">a PacketFormat file path</param>
        /// <param name="protocolConfigXmlPath">a PacketConfig file path</param>
        /// <param name="payloadFormatXmlPath">a PayloadFormat file path</param>
        /// <param name="dataLink">the <see cref="DataLink"/> object that is used to send and receive bytes. <see cref="DataLink"/> is the abstract class of any datalink including RS232 or ethernet links.</param>
        /// <param name="identifier">an object that identifies this channel. this object can be used as a key in a <see cref="ChannelCollection{T}"/> to retrieve a
        /// specific channel with its identifier. </param>
        public Device(string name, string channelName, string protocolName, string packetFormatXmlPath, string protocolConfigXmlPath, string payloadFormatXmlPath, DataLink dataLink, object identifier = null)
        {
            Name = name;
            // Created before AddChannel below, which needs both.
            _channels = new ChannelCollection<DirectCommunicatingChannel>();

            DevAgent = new DeviceAgent();
            AddChannel(channelName, protocolName, packetFormatXmlPath, protocolConfigXmlPath, payloadFormatXmlPath, dataLink, identifier);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Device"/> class with specified parameters and a communication link.
        /// </summary>
        /// <param name="name">Name of the device.</param>
        /// <param name="channelName">Name of the communication channel.</param>
        /// <param name="protocol">the protocol object that is used to create packets, messages and byte frames.</param>
        /// <param name="dataLink">the <see cref="DataLink"/> object that is used to send and receive bytes. <see cref="DataLink"/> is the abstract class of any datalink including RS232 or ethernet links.</param>
        /// <param name="identifier">an object that identifies this channel. this object can be used as a key in a <see cref="ChannelCollection{T}"/> to retrieve a
        /// specific channel with its identifier. </param>
        public Device(string name, string channelName, Protocol protocol, DataLink dataLink, object identifier = null)
        {
            Name = name;
            _channels = new ChannelCollection<DirectCommunicatingChannel>();

            DevAgent = new DeviceAgent();
            AddChannel(channelName, protocol, dataLink, identifier);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Adds a communication channel to the device.
        /// </summary>
        /// <param name="channelName">Name of the communication channel.</param>
        /// <param name="protocolName">the name of the protocol that is used in this channel.</param>
        /// <param name="packetFormatXmlPath"></param>
        /// <param name="protocolConfigXmlPath"></param>
        /// <param name="payloadFormatXmlPath"></param>
        /// <param name="dataLink">the <see cref="DataLink"/> object that is used to send and receive bytes.
        /// <see cref="DataLink"/> is the abstract class of any datalink including RS232 or ethernet links.</param>
        /// <param name="identifier">an object that identifies this channel. this object can be used as a key in a <see cref="ChannelCollection{T}"/> to retrieve a
        /// specific channel with its identifier. </param>
        public void AddChannel(string channelName, string protocolName, string packetFormatXmlPath, string protocolConfigXmlPath, string payloadFormatXmlPath, DataLink dataLink, object identifier = null)
        {
            // The protocol is built first because the identifier text below can only be parsed by
            // the protocol's own ChannelIdentifier definition.
            Protocol newProtocol = CreateProtocol(protocolName, packetFormatXmlPath, protocolConfigXmlPath, payloadFormatXmlPath);
            CommunicatorPhysical comm = new CommunicatorPhysical(newProtocol, dataLink);
            comm.InitParentDeviceAgent(DevAgent);

            object parsedIdentifier = identifier;

            // Only string identifiers are parsed. Any other object, including null, is stored
            // unchanged as the channel key.
            if (identifier is string identifierText)
            {
                // Rejected before the channel is created. A text identifier for a protocol without
                // an identifier definition never reaches _channels or OnNewChannelAdded.
                if (!newProtocol.ProtocolConfig.HasChannelIdentifier)
                {
                    throw new InvalidOperationException(
                        $"Protocol '{protocolName}' does not define a channel identifier, but identifier '{identifierText}' was provided for channel '{channelName}'.");
                }

                // The text is converted to the protocol's identifier value, so
                // GetChannelWithIdentifier must be called with the parsed value, not the original
                // text.
                parsedIdentifier = newProtocol.ProtocolConfig.ChannelIdentifier.Parse(identifierText);
            }

            // The channel is added to the collection before DevAgent is notified, so the agent can
            // already find it when handling the event.
            DirectCommunicatingChannel channel = new DirectCommunicatingChannel(channelName, parsedIdentifier, comm);
            _channels.Add(channel);
            DevAgent.OnNewChannelAdded(channel);
        }


        /// <summary>
        /// Adds a communication channel to the device.
        /// </summary>
        /// <param name="channelName">the name of the channel.</param>
        /// <param name="protocol">the <see cref="Protocol"/> object that is used to create packets, messages, and byte frame.
        /// a protocol file can be parsed to be used as a <see cref="Protocol"/> object.</param>
        /// <param name="dataLink">the <see cref="DataLink"/> object that is used to send and receive bytes.
        /// <see cref="DataLink"/> is the abstract class of any datalink including RS232 or ethernet links.</param>
        /// <param name="identifier">an object that identifies this channel. this object can be used as a key with index to retrieve a
        /// specific channel from channel collection.</param>
        public void AddChannel(string channelName, Protocol protocol, DataLink dataLink, object identifier = null)
        {
            // Unlike the file-based overload, this one stores the identifier as given. A string
            // here is never parsed by the protocol.
            CommunicatorPhysical comm = new CommunicatorPhysical(protocol, dataLink);
            comm.InitParentDeviceAgent(DevAgent);

            DirectCommunicatingChannel channel = new DirectCommunicatingChannel(channelName, identifier, comm);
            _channels.Add(channel);
            DevAgent.OnNewChannelAdded(channel);
        }

        /// <summary>
        /// removes a channel whose name is <paramref name="channelName"/> from the channel collection.
        /// </summary>
        /// <param name="channelName">the name of channel to be removed.</param>
        public bool TryRemoveChannel(string channelName)
        {
            // SingleOrDefault throws InvalidOperationException if two channels share a name.
            // Nothing in AddChannel prevents duplicate names.
            var itemToRemove = _channels.SingleOrDefault(item => item.Name == channelName);

            if (itemToRemove != null)
            {
                // Stopped before removal so no running channel is left outside the collection. If
                // Stop throws, the channel stays registered and DevAgent is not told.
                itemToRemove.Stop();
                _channels.Remove(itemToRemove);
                // The agent is told by name, after the channel has left the collection.
                DevAgent.OnChannelRemoved(itemToRemove.Name);
                return true;
            }

            return false;
        }

        /// <summary>
        /// updates Channel Datalink and Protocol(s)
        /// </summary>
        /// <param name="channelName"></param>
        /// <param name="newChannelName">Is null if channels name should not be changed</param>
        /// <param name="newPacketFormatXmlPath"></param>
        /// <param name="newProtocolConfigXmlPath"></param>
        /// <param name="newPayloadFormatXmlPath"></param>
        /// <param name="newLink"></param>
        /// <param name="newIdentifier"></param>
        public void UpdateChannel(string channelName, string newChannelName, string newPacketFormatXmlPath, string newProtocolConfigXmlPath, string newPayloadFormatXmlPath, DataLink newLink, object newIdentifier = null)
        {
            // Order matters. The datalink and protocol are updated while the channel still has its
            // old name, because both steps look it up by channelName. Renaming first would make
            // them throw ArgumentException.
            this.UpdateChannelDatalink(channelName, newLink);
            // No protocol name is passed, so the new protocol is named from the old channel name.
            // For example, "Uart1" becomes "Uart1Protocol" even when newChannelName is given.
            this.UpdateChannelProtocol(channelName, newPacketFormatXmlPath, newProtocolConfigXmlPath, newPayloadFormatXmlPath, newIdentifier);
            // A null newChannelName keeps the current name. Any non-null string, including an
            // empty one, renames the channel.
            if (newChannelName != null)
            {
                this.ConfigureChannelName(channelName, newChannelName);
            }
        }

        /// <summary>
        /// updates Channel protocol and datalink properties
        /// </summary>
        /// <param name="channelName"></param>
        /// <param name="newPacketFormatXmlPath"></param>
        /// <param name="newProtocolConfigXmlPath"></param>
        /// <param name="newPayloadFormatXmlPath"></param>
        /// <param name="newConfig"></param>
        /// <param name="newIdentifier"></param>
        public void ConfigureChannel(string channelName, string newPacketFormatXmlPath, string newProtocolConfigXmlPath, string newPayloadFormatXmlPath, DataLinkConfig newConfig, object newIdentifier = null)
        {
            // The datalink is reconfigured before the protocol is rebuilt. If protocol parsing
            // then throws, the datalink change has already been applied.
            this.ConfigureChannelDatalink(channelName, newConfig);
            this.UpdateChannelProtocol(channelName, newPacketFormatXmlPath, newProtocolConfigXmlPath, newPayloadFormatXmlPath, newIdentifier);
        }

        /// <summary>
        /// updates channels name
        /// </summary>
        /// <param name="channelName"></param>
        /// <param name="newChannelName"></param>
        /// <exception cref="ArgumentException">Thrown if the channel with given name does not exist.</exception>
        public void ConfigureChannelName(string channelName, string newChannelName)
        {

            DirectCommunicatingChannel? channel = _channels.SingleOrDefault(item => item.Name == channelName);

            if (channel == null)
            {
                throw new ArgumentException("Given Channel Name Not Found");
            }

            // Only the channel and the agent are updated. Any queue registrations made earlier
            // stay on the channel, but later calls must use the new name.
            channel.Name = newChannelName;
            DevAgent.OnChannelNameUpdated(channelName, newChannelName);
        }

        /// <summary>
        /// updates channels identifier
        /// </summary>
        /// <param name="channelName"></param>
        /// <param name="newIdentifier"></param>
        /// <exception cref="ArgumentException">Thrown if the channel with given name does not exist.</exception>
        public void UpdateChannelIdentifier(string channelName, object newIdentifier)
        {

            DirectCommunicatingChannel? channel = _channels.SingleOrDefault(item => item.Name == channelName);

            if (channel == null)
            {
                throw new ArgumentException("Given Channel Name Not Found");
            }

            // The new identifier is stored as given. Unlike AddChannel, a string here is not
            // parsed by the protocol, and DevAgent is not notified.
            channel.Identifier = newIdentifier;
        }

        /// <summary>
        /// updates Physical channels Datalink
        /// </summary>
        /// <param name="channelName"></param>
        /// <param name="newLink"></param>
        /// <exception cref="ArgumentException">Thrown if the channel with given name does not exist.</exception>
        public void UpdateChannelDatalink(string channelName, DataLink newLink)
        {
            DirectCommunicatingChannel? channel = _channels.SingleOrDefault(item => item.Name == channelName);

            if (channel == null)
            {
                throw new ArgumentException("Given Channel Name Not Found");
            }

            channel.updateDatalink(newLink);
        }

        /// <summary>
        /// Configures Physical channels Datalink
        /// </summary>
        /// <param name="channelName"></param>
        /// <param name="newConfig"></param>
        /// <exception cref="ArgumentException">Thrown if the channel with given name does not exist.</exception>
        public void ConfigureChannelDatalink(string channelName, DataLinkConfig newConfig)
        {
            DirectCommunicatingChannel? channel = _channels.SingleOrDefault(item => item.Name == channelName);

            if (channel == null)
            {
                throw new ArgumentException("Given Channel Name Not Found");
            }

            channel.configureDataLink(newConfig);
        }

        /// <summary>
        /// updates Channel's Protocol
        /// </summary>
        /// <param name="channelName"></param>
        /// <param name="newPacketFormatXmlPath"></param>
        /// <param name="newProtocolConfigXmlPath"></param>
        /// <param name="newPayloadFormatXmlPath"></param>
        /// <param name="newIdentifier"></param>
        /// <exception cref="ArgumentException">Thrown if the channel with given name does not exist.</exception>
        public void UpdateChannelProtocol(string channelName, string newPacketFormatXmlPath, string newProtocolConfigXmlPath, string newPayloadFormatXmlPath, object? newIdentifier = null, string? protocolName = null)
        {
            DirectCommunicatingChannel? channel = _channels.SingleOrDefault(item => item.Name == channelName);

            if (channel == null)
            {
                throw new ArgumentException("Given Channel Name Not Found");
            }

            // When no protocol name is given, the channel name is used with "Protocol" appended.
            // For example, channel "Uart1" gives "Uart1Protocol".
            string newProtocolName = string.IsNullOrEmpty(protocolName) ? channelName + "Protocol" : protocolName!;
            // The new protocol is fully parsed before the communicator is touched. A bad
            // definition file therefore leaves the channel on its old protocol.
            Protocol updatedProtocol = this.CreateProtocol(newProtocolName, newPacketFormatXmlPath, newProtocolConfigXmlPath, newPayloadFormatXmlPath);
            channel.Communicator.UpdateProtocol(updatedProtocol);
            // A given identifier is stored as given, as in UpdateChannelIdentifier.
            if (newIdentifier != null)
                channel.Identifier = newIdentifier;
            // DevAgent is notified only after the communicator has switched, so it sees the
            // channel with its new protocol.
            this.DevAgent.OnChannelProtocolUpdated(channel);
        }

        /// <summary>
        /// Returns the device communication channel that is mapped to a dest ID
        /// </summary>
        /// <param name="identifier"></param>
        /// <returns><see cref="DirectCommunicatingChannel"/></returns>
        public DirectCommunicatingChannel GetChannelWithIdentifier(object identifier)
        {
            // Looks up by the stored identifier value. For text identifiers, that is the value
            // parsed by the protocol in AddChannel.
            return _channels[identifier];
        }

        /// <summary>
        /// reads ChannelSettings and uses them to create and return a protocol with the given protocol name.
        /// </summary>
        /// <param name="protocolName"></param>
        /// <param name="packetFormatXmlPath"></param>
        /// <param name="protocolConfigXmlPath"></param>
        /// <param name="payloadFormatXmlPath"></param>
        /// <returns></returns>
        public Protocol CreateProtocol(string protocolName, string packetFormatXmlPath, string protocolConfigXmlPath, string payloadFormatXmlPath)
        {
            // The parsing order is fixed by the dependencies. The protocol config needs the packet
            // format, and the payload format needs both the packet byte order and the config.
            PacketDefinitionParser packetFormatParser = PacketDefinitionParser.Factory.GetParser(packetFormatXmlPath);
            // The session is disposed after End has produced the packet format, so only the parsed
            // result outlives this block.
            using (PacketDefinitionParserSession packetFormatSession = packetFormatParser.Begin(packetFormatXmlPath))
            {
                packetFormatParser.ParseStructures(packetFormatSession);
                PacketFormat packetFormat = packetFormatParser.End(packetFormatSession);

                using (ProtocolConfigDefinitionParser protocolConfigParser = ProtocolConfigDefinitionParser.GetParser(protocolConfigXmlPath))
                {
                    ProtocolConfig packetConfig = protocolConfigParser.CreateProtocolConfig(packetFormat);

                    using (PayloadDefinitionParser payloadFormatParser = PayloadDefinitionParser.GetParser(payloadFormatXmlPath))
                    {
                        // The payload byte order is taken from the packet format, so payload
                        // fields are decoded with the same order the packet definition declares.
                        PayloadFormat payloadFormat = payloadFormatParser.CreatePayloadFormat(packetFormat.GetPayloadByteOrder(), packetConfig);
                        return new Protocol(protocolName, packetFormat, packetConfig, payloadFormat);
                    }
                }
            }
        }

        /// <summary>
        /// Determines whether the specified channel is started (running).
        /// </summary>
        /// <param name="channelName">the name of the channel to be checked.</param>
        /// <returns>true if the channel is started; otherwise, false.</returns>
        public bool ChannelIsStarted(string channelName)
        {
            var channel = _channels.SingleOrDefault(item => item.Name == channelName);
            return channel != null && channel.IsStarted;
        }

        /// <summary>
        /// Gets a value indicating whether any channel in the device is started (running).
        /// </summary>
        public bool AnyChannelIsStarted()
        {
            return _channels.Any(x => x.IsStarted);
        }

        /// <summary>
        /// Starts listening on a specified channel.
        /// </summary>
        /// <param name="channelName">the name of channel that should start listening</param>
        /// <param name="exMessage">an exception message if specified channel could not be configured. (if the start operation is successful this string would be empty.)</param>
        /// <returns></returns>
        public bool StartChannel(string channelName, out string exMessage)
        {
            return StartChannel(channelName, out exMessage, out _);
        }

        /// <summary>
        /// Starts listening on a specified channel.
        /// </summary>
        /// <param name="channelName">the name of channel that should start listening</param>
        /// <param name="exMessage">an exception message if specified channel could not be configured. (if the start operation is successful this string would be empty.)</param>
        /// <param name="error">an exception if specified channel could not be configured. (if the start operation is successful this value would be null.)</param>
        /// <returns></returns>
        public bool StartChannel(string channelName, out string exMessage, out Exception? error)
        {
            var channel = _channels.SingleOrDefault(item => item.Name == channelName);

            if (channel == null)
            {
                // An unknown channel name is a caller error and throws. Only failures of Start
                // itself are reported through the out values and the false result.
                throw new ArgumentException("Channel " + channelName + " is not saved");
            }

            try
            {
                channel.Start();
                exMessage = "";
                error = null;
                return true;
            }
            catch (Exception exc)
            {
                exMessage = exc.Message;
                error = exc;
                return false;
            }
        }

        /// <summary>
        /// Stops listening on a specified channel.
        /// </summary>
        /// <param name="channelName">the name of channel that should be stopped.</param>
        /// <param name="exMessage">an exception message if specified channel could not be stopped. (if the stop operation is successful this string would be empty.)</param>
        /// <returns></returns>
        public bool StopChannel(string channelName, out string exMessage)
        {
            return StopChannel(channelName, out exMessage, out _);
        }

        /// <summary>
        /// Stops listening on a specified channel.
        /// </summary>
        /// <param name="channelName">the name of channel that should be stopped.</param>
        /// <param name="exMessage">an exception message if specified channel could not be stopped. (if the stop operation is successful this string would be empty.)</param>
        /// <param name="error">an exception if specified channel could not be stopped. (if the stop operation is successful this value would be null.)</param>
        /// <returns></returns>
        public bool StopChannel(string channelName, out string exMessage, out Exception? error)
        {
            var communicatingChannel = _channels.SingleOrDefault(item => item.Name == channelName);

            if (communicatingChannel == null)
            {
                // As in StartChannel, a missing channel throws. Only exceptions from Stop are
                // turned into a false result.
                throw new ArgumentException("Channel " + channelName + " is not saved");
            }

            try
            {
                communicatingChannel.Stop();

                exMessage = "";
                error = null;
                return true;
            }
            catch (Exception exc)
            {
                exMessage = exc.Message;
                error = exc;

                return false;
            }
        }

        /// <summary>
        /// Gets the communication state of the specified channel.
        /// </summary>
        /// <param name="channelName">the name of the channel whose state is queried.</param>
        /// <returns>the <see cref="ChannelComStateEnum"/> of the channel.</returns>
        public ChannelComStateEnum GetStateEnum(string channelName)
        {
            var channel = _channels.SingleOrDefault(item => item.Name == channelName);

            if (channel == null)
            {
                throw new ArgumentException("Given Channel Name Not Found");
            }

            return channel.GetStateEnum();
        }

        /// <summary>
        /// Starts communication on all of the channels.
        /// </summary>
        /// <param name="exMessage">an exception message if at least one channel could not be configured. (if the start operation is successful this string would be empty.)</param>
        /// <returns></returns>
        public bool StartAll(out string exMessage)
        {
            return StartAll(out exMessage, out _);
        }

        /// <summary>
        /// Starts communication on all of the channels.
        /// </summary>
        /// <param name="exMessage">an exception message if at least one channel could not be configured. (if the start operation is successful this string would be empty.)</param>
        /// <param name="error">an exception if at least one channel could not be configured. (if the start operation is successful this value would be null.)</param>
        /// <returns></returns>
        public bool StartAll(out string exMessage, out Exception? error)
        {
            try
            {
                // Stops at the first channel that fails. Channels started before it stay started,
                // later ones are not tried, and only that first exception is reported. With no
                // channels, the result is true.
                foreach (var channel in _channels)
                {
                    channel.Start();
                }

                exMessage = string.Empty;
                error = null;
                return true;
            }
            catch (Exception exc)
            {
                exMessage = exc.Message;
                error = exc;
            }

            return false;
        }

        /// <summary>
        /// Stops communication on all of the channels.
        /// </summary>
        /// <param name="exMessage">an exception message if at least one channel could not be stopped. (if the start operation is successful this string would be empty.)</param>
        /// <returns></returns>
        public bool StopAll(out string exMessage)
        {
            return StopAll(out exMessage, out _);
        }

        /// <summary>
        /// Stops communication on all of the channels.
        /// </summary>
        /// <param name="exMessage">an exception message if at least one channel could not be stopped. (if the start operation is successful this string would be empty.)</param>
        /// <param name="error">an exception if at least one channel could not be stopped. (if the start operation is successful this value would be null.)</param>
        /// <returns></returns>
        public bool StopAll(out string exMessage, out Exception? error)
        {
            try
            {
                // Stops at the first channel that fails. Channels already stopped stay stopped,
                // the rest keep running, and only the first exception is reported.
                foreach (var channel in _channels)
                {
                    channel.Stop();
                }

                exMessage = string.Empty;
                error = null;
                return true;
            }
            catch (Exception exc)
            {
                exMessage = exc.Message;
                error = exc;
            }

            return false;
        }

        /// <summary>
        /// Restarts all of the device communication channels
        /// </summary>
        /// <returns></returns>
        public bool RestartAll()
        {
            string exMessage = string.Empty;
            bool res = true;

            // Channels are started again only if every channel stopped. The error text is
            // discarded, so the caller gets only the combined bool.
            res = StopAll(out exMessage);

            if (res)
            {
                res = StartAll(out exMessage);
            }

            return res;
        }

        /// <summary>
        /// Connects a <see cref="ParsedMessageQueue"/> (and it's relating callback) to a receiving message.
        /// </summary>
        /// <param name="channelName">the name of the channel that is meant to receive the message.</param>
        /// <param name="commandName">the name of the command that is mapped to the message format.</param>
        /// <param name="messageQueue">the <see cref="ParsedMessageQueue"/> instance that would handle the message retrieving callback.</param>
        /// <exception cref="ArgumentException">Thrown if the channel with given name does not exist.</exception>
        public bool ConnectMessageQueue(string channelName, string commandName, ParsedMessageQueue messageQueue)
        {

            var comChannel = _channels.SingleOrDefault(item => item.Name == channelName);

            if (comChannel == null)
            {
                throw new ArgumentException("Given Channel Name Not Found");
            }

            return comChannel.Communicator.registerMessageQueue(commandName, messageQueue);
        }

        /// <summary>
        /// Disconnects a <see cref="ParsedMessageQueue"/> (and it's relating callback) from a receiving message.
        /// </summary>
        /// <param name="channelName">the name of the channel that the connection would terminate on.</param>
        /// <param name="commandName">the name of the command that is mapped to the message format.</param>
        /// <exception cref="ArgumentException">Thrown if the channel with given name does not exist.</exception>
        public bool DisconnectMessageQueue(string channelName, string commandName)
        {
            var comChannel = _channels.SingleOrDefault(item => item.Name == channelName);

            if (comChannel == null)
            {
                throw new ArgumentException("Given Channel Name Not Found");
            }

            return comChannel.Communicator.unRegisterMessageQueue(commandName);
        }

        /// <summary>
        /// Connects a periodic <see cref="ParsedMessageQueue"/> to a receiving message.
        /// </summary>
        public bool ConnectPeriodicMessageQueue(string channelName, string commandName, ParsedMessageQueue messageQueue)
        {
            var comChannel = _channels.SingleOrDefault(item => item.Name == channelName);
            if (comChannel == null)
            {
                throw new ArgumentException("Given Channel Name Not Found");
            }

            return comChannel.Communicator.registerListenPeriodicQueue(commandName, messageQueue);
        }

        /// <summary>
        /// Disconnects a periodic <see cref="ParsedMessageQueue"/> from a receiving message.
        /// </summary>
        public bool DisconnectPeriodicMessageQueue(string channelName, string commandName)
        {
            var comChannel = _channels.SingleOrDefault(item => item.Name == channelName);
            if (comChannel == null)
            {
                throw new ArgumentException("Given Channel Name Not Found");
            }

            return comChannel.Communicator.unRegisterListenPeriodicQueue(commandName);
        }

        /// <summary>
        /// Connects a  <see cref="RawDataQueue"/> (and it's relating callback) to a receiving message.
        /// </summary>
        /// <param name="channelName">the name of the channel that is meant to receive the message.</param>
        /// <param name="commandName">the name of the command that is mapped to the the message format.</param>
        /// <param name="rawQueue">the <see cref="RawDataQueue"/> instance that would handle the frame retrieving callback.</param>
        /// <exception cref="ArgumentException">Thrown if the channel with given name does not exist.</exception>
        public bool ConnectRawQueue(string channelName, string commandName, RawDataQueue rawQueue)
        {
            var comChannel = _channels.SingleOrDefault(item => item.Name == channelName);

            if (comChannel == null)
            {
                throw new ArgumentException("Given Channel Name Not Found");
            }

            return comChannel.Communicator.registerRawDataQueue(commandName, rawQueue);
        }

        /// <summary>
        /// Disconnects a <see cref="RawDataQueue"/> (and it's relating callback) from a receiving message.
        /// </summary>
        /// <param name="channelName">the name of the channel that the connection would terminate on.</param>
        /// <param name="commandName">the name of the command that is mapped to the the message format.</param>
        /// <exception cref="ArgumentException">Thrown if the channel with given name does not exist.</exception>
        public bool DisconnectRawQueue(string channelName, string commandName)
        {
            var comChannel = _channels.SingleOrDefault(item => item.Name == channelName);

            if (comChannel == null)
            {
                throw new ArgumentException("Given Channel Name Not Found");
            }

            return comChannel.Communicator.unRegisterRawDataQueue(commandName);
        }

        /// <summary>
        /// Connects a  <see cref="RawDataQueue"/> (and it's relating callback) to a any valid message.
        /// </summary>
        /// <param name="channelName">the name of the channel that is meant to receive the message.</param>
        /// <param name="rawQueue">the <see cref="RawDataQueue"/> instance that would handle the frame retrieving callback.</param>
        /// <exception cref="ArgumentException">Thrown if the channel with given name does not exist.</exception>
        public bool ConnectMainRawQueue(string channelName, RawDataQueue rawQueue)
        {
            var comChannel = _channels.SingleOrDefault(item => item.Name == channelName);

            if (comChannel == null)
            {
                throw new ArgumentException("Given Channel Name Not Found");
            }

            return comChannel.Communicator.RegisterMainRawDataQueue(rawQueue);
        }

        /// <summary>
        /// Disconnects a  <see cref="RawDataQueue"/> (and it's relating callback) from  and valid message.
        /// </summary>
        /// <param name="channelName">the name of the channel that the connection would terminate on.</param>
        /// <exception cref="ArgumentException">Thrown if the channel with given name does not exist.</exception>
        public bool DisconnectMainRawQueue(string channelName)
        {
            var comChannel = _channels.SingleOrDefault(item => item.Name == channelName);

            if (comChannel == null)
            {
                throw new ArgumentException("Given Channel Name Not Found");
            }

            return comChannel.Communicator.UnRegisterMainRawDataQueue();
        }

        /// <summary>
        /// Gets the frame statistics of the specified channel.
        /// </summary>
        /// <param name="channelName">the name of the channel whose frame statistics are queried.</param>
        /// <returns>the <see cref="DeserializerStats"/> of that channel.</returns>
        /// <exception cref="ArgumentException">Thrown if the channel with given name does not exist.</exception>
        public DeserializerStats GetChannelFrameStats(string channelName)
        {
            var comChannel = _channels.SingleOrDefault(item => item.Name == channelName);

            if (comChannel == null)
            {
                throw new ArgumentException("Given Channel Name Not Found");
            }

            return comChannel.Communicator.FrameStats;
        }

        /// <summary>
        /// Enables or disables the diagnostic invalid frame tap for a channel.
        /// </summary>
        public void SetInvalidFrameTap(string channelName, bool enabled)
        {
            var comChannel = _channels.SingleOrDefault(item => item.Name == channelName);

            if (comChannel == null)
            {
                throw new ArgumentException("Given Channel Name Not Found");
            }

            comChannel.Communicator.SetInvalidFrameTap(enabled);
        }

        /// <summary>
        /// Try to parse raw data (i.e., top) to message (i.e., middle) in direct channel.
        /// </summary>
        public bool TryParseDirect(string channelName, byte[] rawData, out Message? message, out DeserializerError reason, out string detail, MessageType defaultMessageType = MessageType.Null)
        {
            // Despite the Try prefix, an unknown channel still throws ArgumentException. Only
            // parse failures come back through reason and detail.
            var comChannel = _channels.SingleOrDefault(item => item.Name == channelName) ?? throw new ArgumentException("Given Channel Name Not Found");
            return comChannel.Communicator.TryParseDirect(rawData, out message, out reason, out detail, defaultMessageType);
        }

        /// <summary>
        /// Parse raw data (i.e., top) to message (i.e., middle) in direct channel.
        /// </summary>
        public Message? ParseDirect(string channelName, byte[] rawData)
        {
            var comChannel = _channels.SingleOrDefault(item => item.Name == channelName);

            if (comChannel == null)
            {
                throw new ArgumentException("Given Channel Name Not Found");
            }

            return comChannel.Communicator.ParseDirect(rawData);
        }

        /// <summary>
        /// Get all channel names for the UI.
        /// </summary>
        /// <returns>A list of names.</returns>
        public List<string> GetChannelNames()
        {
            return _channels.Select(item => item.Name).ToList();
        }

        /// <summary>
        /// Get all message names in a channel for the UI.
        /// </summary>
        /// <param name="channelName">The channel name.</param>
        /// <returns>A list of message names.</returns>
        public List<string> GetMessageNames(string channelName)
        {
            var ch = _channels.SingleOrDefault(item => item.Name == channelName);
            if (ch == null) throw new ArgumentException("Given Channel Name Not Found");
            return ch.Communicator.Protocol.PayloadFormat.MessageDefs.Select(messageDef => messageDef.Name).ToList();
        }

        /// <summary>
        /// Gets the field names of a message definition for UI listing.
        /// </summary>
        /// <param name="channelName">The channel name.</param>
        /// <param name="messageName">The message name.</param>
        /// <param name="direction">The message direction.</param>
        /// <returns>A list of field names.</returns>
        public List<string> GetMessageFieldNames(string channelName, string messageName, MessageType direction)
        {
            var ch = _channels.SingleOrDefault(item => item.Name == channelName);
            if (ch == null) throw new ArgumentException("Given Channel Name Not Found");

            var messageDef = ch.Communicator.Protocol.PayloadFormat.MessageDefs.SingleOrDefault(item => item.Name == messageName);
            if (messageDef == null) throw new ArgumentException("Given Message Name Not Found Under Channel");

            // A message with no fields for this direction gives an empty list rather than null.
            return messageDef.GetFields(direction)?.Select(field => field.Name).ToList() ?? new List<string>();
        }

        /// <summary>
        /// Gets the fields of a message definition for UI dynamic data-field creation.
        /// </summary>
        /// <param name="channelName">The channel name.</param>
        /// <param name="messageName">The message name.</param>
        /// <param name="direction">The message direction.</param>
        /// <returns>A list of field objects.</returns>
        public List<FieldBaseClass> GetMessageFields(string channelName, string messageName, MessageType direction)
        {
            var ch = _channels.SingleOrDefault(item => item.Name == channelName);
            if (ch == null) throw new ArgumentException("Given Channel Name Not Found");

            var messageDef = ch.Communicator.Protocol.PayloadFormat.MessageDefs.SingleOrDefault(item => item.Name == messageName);
            if (messageDef == null) throw new ArgumentException("Given Message Name Not Found Under Channel");

            // Returns the field objects themselves in a new list. The list is new, but the fields
            // are the ones held by the message definition.
            return messageDef.GetFields(direction)?.ToList() ?? new List<FieldBaseClass>();
        }

        /// <summary>
        /// Gets the <see cref="DataLink"/> of a physical channel.
        /// </summary>
        public DataLink GetChannelDataLink(string channelName)
        {
            var ch = _channels.SingleOrDefault(item => item.Name == channelName);
            if (ch == null) throw new ArgumentException("Given Channel Name Not Found");

            // Every channel added through AddChannel has a CommunicatorPhysical, so the exception
            // below is reached only for communicators created elsewhere.
            if (ch.Communicator is CommunicatorPhysical physical)
            {
                return physical.Link;
            }

            throw new ArgumentException("Given Channel is not CommunicatorPhysical so there is no datalink");
        }

        /// <summary>
        /// Gets the datalink type name of a physical channel.
        /// </summary>
        public string GetChannelDataLinkName(string channelName)
        {
            var ch = _channels.SingleOrDefault(item => item.Name == channelName);
            if (ch == null) throw new ArgumentException("Given Channel Name Not Found");

            if (ch.Communicator is CommunicatorPhysical physical)
            {
                return physical.Link.Name;
            }

            throw new ArgumentException("Given Channel is not CommunicatorPhysical so there is no datalink");
        }

        /// <summary>
        /// Gets the <see cref="Protocol"/> of a physical channel.
        /// </summary>
        public Protocol GetChannelProtocol(string channelName)
        {
            var ch = _channels.SingleOrDefault(item => item.Name == channelName);
            if (ch == null) throw new ArgumentException("Given Channel Name Not Found");

            if (ch.Communicator is CommunicatorPhysical physical)
            {
                return physical.Protocol;
            }

            throw new ArgumentException("Given Channel is not CommunicatorPhysical so there is no datalink");
        }

        /// <summary>
        /// Gets the <see cref="DirectCommunicatingChannel"/> with its name.
        /// </summary>
        /// <param name="channelName"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public DirectCommunicatingChannel GetChannelWithName(string channelName)
        {
            var ch = _channels.SingleOrDefault(item => item.Name == channelName);
            if (ch == null)
            {
                throw new ArgumentException("Given Channel Name Not Found");
            }
            return ch;
        }

        public object GetChannelIdentifier(string channelName)
        {
            // FirstOrDefault here returns the first match when names repeat, where the
            // SingleOrDefault lookups elsewhere would throw.
            var ch = _channels.FirstOrDefault(item => item.Name == channelName);
            if (ch == null)
            {
                throw new ArgumentException("Given Channel Name Not Found");
            }
            return ch.Identifier;
        }

        public string GetChannelProtocolName(string channelName)
        {
            var ch = _channels.FirstOrDefault(item => item.Name == channelName);
            if (ch == null)
            {
                throw new ArgumentException("Given Channel Name Not Found");
            }

            return ch.Protocol.Name;
        }

        #endregion

        #region UI Helper Methods

        /// <summary>
        /// Gets all message definitions for a specific channel.
        /// Returns an empty list instead of throwing if the lookup fails.
        /// </summary>
        /// <param name="channelName">The name of the channel.</param>
        /// <returns>Enumerable of message definitions or an empty list on error.</returns>
        public IEnumerable<MessageDef> GetMessageDefs(string? channelName)
        {
            // UI helpers return empty results instead of throwing, so an unselected or stale
            // channel name in a view shows no entries.
            if (channelName == null) return new List<MessageDef>();
            DirectCommunicatingChannel? channel = _channels.FirstOrDefault(x => x.Name == channelName);
            if (channel == null) return new List<MessageDef>();
            return channel.Protocol.PayloadFormat.MessageDefs;
        }

        /// <summary>
        /// Gets all fields of a message in a channel.
        /// Returns an empty collection instead of throwing if the lookup fails.
        /// </summary>
        /// <param name="channelName">The name of the channel.</param>
        /// <param name="messageName">The name of the message.</param>
        /// <param name="messageType">The direction of the message.</param>
        /// <returns>Enumerable of fields or an empty collection on error.</returns>
        public IEnumerable<IField> GetMessageFieldsForUI(string? channelName, string? messageName, MessageType messageType)
        {
            if (channelName == null || messageName == null) return Enumerable.Empty<IField>();
            // An unknown message name, or a definition with no fields for this direction, also
            // gives an empty sequence.
            return GetMessageDefs(channelName).SingleOrDefault(x => x.Name == messageName)?.GetFields(messageType) ?? Enumerable.Empty<IField>();
        }

        /// <summary>
        /// Reinitializes expecting states on the channel communicator and device agent.
        /// Useful to recover from stuck response states.
        /// </summary>
        public void ResetExpectingStates()
        {
            // Null entries are skipped so one empty slot cannot stop the reset of the others. The
            // device agent is reset after all channel agents.
            foreach (var channel in _channels.Where(x => x != null))
            {
                channel.ChannelAgent.ResetExpectingStates();
            }

            DevAgent.ResetExpectingStates();
        }

        /// <summary>
        /// Sends an unsolicited message through a channel.
        /// </summary>
        /// <param name="channelIdentifier">The name of the channel.</param>
        /// <param name="messageName">The name of the message to send.</param>
        /// <param name="payload">The payload for the message fields.</param>
        public void SendMessage(string channelIdentifier, string messageName, IEnumerable<object> payload)
        {
            GetChannelWithName(channelIdentifier).SendMessage(messageName, payload);
        }

        /// <summary>
        /// Sends raw bytes through a channel.
        /// </summary>
        /// <param name="channelIdentifier">The name of the channel.</param>
        /// <param name="rawData">The raw bytes to send.</param>
        public void SendRaw(string channelIdentifier, byte[] rawData)
        {
            GetChannelWithName(channelIdentifier).SendRaw(rawData);
        }

        /// <summary>
        /// Encodes and directly sends a prepared message.
        /// </summary>
        public void SendRaw(string channelIdentifier, Message rawMessage)
        {
            GetChannelWithName(channelIdentifier).SendRaw(rawMessage);
        }

        /// <summary>
        /// Sends a request from a channel and waits for a matched response message.
        /// Uses the channel's default timeout and retry values.
        /// </summary>
        /// <param name="channelIdentifier">The name of the channel.</param>
        /// <param name="messageName">The request message name to send.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <returns>The received response message.</returns>
        public Response Request(string channelIdentifier, string messageName, CancellationToken? ct = null)
        {
            // An empty name/value payload is used, so every field keeps the default the protocol
            // assigns when the message is created.
            return Request(channelIdentifier, messageName, Enumerable.Empty<KeyValuePair<string, object>>(), null, null, null, ct);
        }

        /// <summary>
        /// Sends a request with an explicit payload and waits for a response.
        /// </summary>
        /// <param name="channelIdentifier">The name of the channel.</param>
        /// <param name="messageName">The request message name to send.</param>
        /// <param name="payload">The request field values.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <returns>The received response message.</returns>
        public Response Request(string channelIdentifier, string messageName, IEnumerable<object> payload, CancellationToken? ct = null)
        {
            // No timeout, retry or responder list is given. The null responder list sends the
            // request through the device-level session, not the channel's own request.
            return Request(channelIdentifier, messageName, payload, null, null, null, ct);
        }

        /// <summary>
        /// Sends a request with a name/value payload and waits for a response.
        /// </summary>
        /// <param name="channelIdentifier">The name of the channel.</param>
        /// <param name="messageName">The request message name to send.</param>
        /// <param name="payload">The request field values.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <returns>The received response message.</returns>
        public Response Request(string channelIdentifier, string messageName, IEnumerable<KeyValuePair<string, object>> payload, CancellationToken? ct = null)
        {
            return Request(channelIdentifier, messageName, payload, null, null, null, ct);
        }

        /// <summary>
        /// Sends a request and waits for a matching response with custom timeout/retry parameters
        /// and an optional device-level responding channel restriction.
        /// When <paramref name="respondingChannels"/> holds only the sending channel the call is passed
        /// to that channel; otherwise a device-level communication session is used.
        /// </summary>
        protected Response Request(string channelIdentifier, string messageName, IEnumerable<KeyValuePair<string, object>> payload, int? timeout, int? retry, List<string>? respondingChannels = null, CancellationToken? ct = null)
        {
            DirectCommunicatingChannel channel = GetChannelWithName(channelIdentifier);

            // A responder list holding only the sending channel is handled entirely by that
            // channel's own request logic. Any other list, including a single different channel or
            // null, goes through the device-level session. That session can accept the response
            // from other channels.
            if (respondingChannels != null && respondingChannels.Count == 1 && respondingChannels[0] == channelIdentifier)
            {
                return channel.Request(messageName, payload, timeout, retry, ct);
            }

            // Checked before the message is built, so a stopped channel fails fast with
            // InvalidOperationException. No device-level session is opened in that case.
            if (!channel.Communicator.IsRunning)
            {
                throw new InvalidOperationException("Communicator is not started.");
            }

            // The cast assumes the protocol returns a Request for MessageType.Request. An unknown
            // message name fails here, before any session state changes.
            Request request = (Request)channel.Protocol.CreateMessage(messageName, MessageType.Request, payload);

            // Timeout and retry override the request's own values only when given. A null keeps
            // the values the protocol set on the message.
            if (timeout != null)
            {
                request.SetTimeout((int)timeout);
            }

            if (retry != null)
            {
                request.SetRetryCount((int)retry);
            }

            Response? matchingResponse = null;
            // The session is opened before the first send. A response that arrives right after
            // sending can therefore already be matched to this request.
            DevAgent.StartCommunication(request, respondingChannels);
            try
            {
                // Each pass resends the same request object. The loop ends when a matching
                // response arrives or when GetResponse throws TimeoutException.
                while (matchingResponse == null)
                {
                    channel.Communicator.SendMessage(request);

                    try
                    {
                        // GetResponse takes the same timeout passed in, which may be null. With a
                        // null ct, it waits on CancellationToken.None, so only the timeout can end
                        // the wait.
                        if (DevAgent.GetResponse(request.Name, out matchingResponse, timeout, ct ?? CancellationToken.None))
                        {
                            int trial = request.Trials;
                        }
                    }
                    catch (TimeoutException)
                    {
                        // A timeout leaves the loop with matchingResponse still unset. Only
                        // TimeoutException is caught here; cancellation and other exceptions
                        // propagate to the caller.
                        break;
                    }
                }
            }
            finally
            {
                // The session is always closed, even when sending throws or the wait is cancelled.
                // Otherwise DevAgent would keep matching responses for a request nobody is waiting
                // on.
                DevAgent.EndCommunication(request);
            }

            return matchingResponse!;
        }

        /// <summary>
        /// Sends a request with a positional payload and waits for a response, with custom
        /// timeout/retry parameters and an optional device-level responding channel restriction.
        /// When <paramref name="respondingChannels"/> holds only the sending channel the call is passed
        /// to that channel; otherwise a device-level communication session is used.
        /// </summary>
        public Response Request(string channelIdentifier, string messageName, IEnumerable<object> payload, int? timeout, int? retry, List<string>? respondingChannels = null, CancellationToken? ct = null)
        {
            DirectCommunicatingChannel channel = GetChannelWithName(channelIdentifier);

            // Same routing rule as the name/value overload. Only a one-entry list naming the
            // sender itself is delegated to the channel.
            if (respondingChannels != null && respondingChannels.Count == 1 && respondingChannels[0] == channelIdentifier)
            {
                return channel.Request(messageName, payload, timeout, retry, ct);
            }

            if (!channel.Communicator.IsRunning)
            {
                throw new InvalidOperationException("Communicator is not started.");
            }

            // Positional payload: the values are matched to the message fields by order, not by
            // name.
            Request request = (Request)channel.Protocol.CreateMessage(messageName, MessageType.Request, payload);

            if (timeout != null)
            {
                request.SetTimeout((int)timeout);
            }

            if (retry != null)
            {
                request.SetRetryCount((int)retry);
            }

            // From here on, this overload follows the same session protocol as the name/value
            // overload: open, send until matched or timed out, then always close.
            Response? matchingResponse = null;
            DevAgent.StartCommunication(request, respondingChannels);
            try
            {
                while (matchingResponse == null)
                {
                    channel.Communicator.SendMessage(request);

                    try
                    {
                        if (DevAgent.GetResponse(request.Name, out matchingResponse, timeout, ct ?? CancellationToken.None))
                        {
                            int trial = request.Trials;
                        }
                    }
                    catch (TimeoutException)
                    {
                        break;
                    }
                }
            }
            finally
            {
                DevAgent.EndCommunication(request);
            }

            return matchingResponse!;
        }

        /// <summary>
        /// Listens for a message on any device channel until timeout or cancellation.
        /// </summary>
        /// <param name="message">The received message, if successful.</param>
        /// <param name="messageName">The name of the message to listen for.</param>
        /// <param name="timeout">Maximum time in milliseconds, or null for default.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <param name="respondingChannels">Responder whitelist; null means all channels.</param>
        /// <returns>True if a message was received before timeout or cancellation.</returns>
        public bool Listen(out Message? message, string messageName, int? timeout, CancellationToken cancellationToken, List<string>? respondingChannels = null)
        {
            // With a one-entry whitelist, listening is delegated to that channel whatever its
            // name. An unknown name throws ArgumentException from GetChannelWithName.
            if (respondingChannels != null && respondingChannels.Count == 1)
            {
                return GetChannelWithName(respondingChannels[0]).Listen(out message, messageName, timeout, cancellationToken);
            }

            message = null;
            // StartListening, GetListenResponse and EndListening must run in this order. Listening
            // is registered before waiting and removed afterwards for this message name.
            DevAgent.StartListening(messageName, respondingChannels);
            try
            {
                DevAgent.GetListenResponse(messageName, out message, timeout, cancellationToken);
            }
            finally
            {
                // Also after a cancellation, so the name can be listened for again.
                DevAgent.EndListening(messageName);
            }
            // Success is judged only by whether a message came back. The return value of
            // GetListenResponse is not used.
            return message != null;
        }

        /// <summary>
        /// Listens for a message without a cancellation token.
        /// </summary>
        public bool Listen(out Message? message, string messageName, int? timeout, List<string>? respondingChannels = null)
        {
            return Listen(out message, messageName, timeout, CancellationToken.None, respondingChannels);
        }

        /// <summary>
        /// Listens indefinitely for a message until cancellation.
        /// </summary>
        public bool Listen(out Message? message, string messageName, CancellationToken cancellationToken, List<string>? respondingChannels = null)
        {
            // A timeout of -1 is passed as "wait indefinitely", so only the token can end this
            // call.
            return Listen(out message, messageName, -1, cancellationToken, respondingChannels);
        }

        /// <summary>
        /// Streams periodic frames arriving on device listening channels until total listen time or cancellation.
        /// </summary>
        public IEnumerable<Message> ListenPeriodic(string messageName, CancellationToken cancellationToken, int totalListenTime = -1, int timeout = -1, List<string>? respondingChannels = null)
        {
            // A single whitelisted channel gets that channel's own periodic stream. The channel is
            // looked up here, at call time, not when enumeration starts.
            if (respondingChannels != null && respondingChannels.Count == 1)
            {
                return GetChannelWithName(respondingChannels[0]).ListenPeriodic(messageName, cancellationToken, totalListenTime, timeout);
            }
            return ListenPeriodicInner(messageName, cancellationToken, totalListenTime, timeout, respondingChannels);
        }

        /// <summary>
        /// Kept apart from ListenPeriodic because an iterator method runs nothing until the first
        /// MoveNext. That split lets ListenPeriodic check the single-channel case, and throw for an
        /// unknown name, at call time. In this method, queue registration, the timer and cleanup
        /// all wait until enumeration starts. The finally block runs when the caller disposes the
        /// enumerator, breaks out of a foreach, or the stream ends.
        /// </summary>
        private IEnumerable<Message> ListenPeriodicInner(string messageName, CancellationToken cancellationToken, int totalListenTime = -1, int timeout = -1, List<string>? respondingChannels = null)
        {
            // One queue is shared by every selected channel, so the stream interleaves messages
            // from all of them in arrival order.
            ParsedMessageQueue parsedMessageQueue = new ParsedMessageQueue();
            CancellationTokenSource? totalTimeSource = null;
            CancellationTokenSource? enumCancelSource = null;

            try
            {
                foreach (DirectCommunicatingChannel channel in _channels)
                {
                    if (respondingChannels == null || respondingChannels.Contains(channel.Name))
                    {
                        ConnectPeriodicMessageQueue(channel.Name, messageName, parsedMessageQueue);
                    }
                }

                // The total-time timer starts only after all queues are connected, so time spent
                // registering does not count. A value of -1 means it never fires.
                // CancellationTokenSource rejects any other negative value with
                // ArgumentOutOfRangeException.
                totalTimeSource = new CancellationTokenSource(totalListenTime);
                // Either the caller's token or the total-time timer ends the stream. For example,
                // totalListenTime = 5000 stops enumeration after about 5 s even if the caller
                // never cancels.
                enumCancelSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, totalTimeSource.Token);

                while (!enumCancelSource.IsCancellationRequested)
                {
                    MessageRecord message;
                    try
                    {
                        // The per-message timeout and the overall deadline are separate. For
                        // example, timeout = 200 ends the stream after a 200 ms gap between
                        // messages, even if totalListenTime has time left.
                        if (!parsedMessageQueue.TryDequeue(out message, timeout, enumCancelSource.Token))
                        {
                            yield break;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation, whether by the caller or by the total-time timer, ends the
                        // stream quietly. The caller never sees OperationCanceledException from
                        // enumeration.
                        yield break;
                    }

                    yield return message.Message;
                }
            }
            finally
            {
                // Disconnects using the same filter as the connect loop, so each channel that got
                // the shared queue is detached again. If a channel is renamed or removed during
                // enumeration, this lookup by name can throw ArgumentException from inside
                // finally.
                foreach (DirectCommunicatingChannel channel in _channels)
                {
                    if (respondingChannels == null || respondingChannels.Contains(channel.Name))
                    {
                        DisconnectPeriodicMessageQueue(channel.Name, messageName);
                    }
                }
                // Disposed in reverse order of creation. The linked source is disposed before the
                // timer source it listens to.
                enumCancelSource?.Dispose();
                totalTimeSource?.Dispose();
            }
        }

        #endregion
    }
}
