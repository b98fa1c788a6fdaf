using QuariTix.Toolbox.Messenger.PacketManager.Communication;
using QuariTix.Toolbox.Messenger.PacketManager.MailBox;
using QuariTix.Toolbox.Messenger.PacketManager.Messages;
using QuariTix.Toolbox.BaseStructures.MessengerUtilities;
using System.Collections.Concurrent;
using QuariTix.Toolbox.PacketStructures.PacketUtilities;
using QuariTix.Toolbox.DataPacket;
using QuariTix.Toolbox.Messenger.PacketManager.Protocols;
using QuariTix.Toolbox.DataLinks;
using QuariTix.Toolbox.Messenger.PacketManager.Deserializers;
using System.Threading.Channels;
using QuariTix.Toolbox.ParserStructures.MessageStructures;
using QuariTix.Toolbox.Messenger.PacketManager.Serializers;

namespace QuariTix.Toolbox.Messenger.PacketManager.Devices
{
    /// <summary>
    /// Keeps one MessageRequestStatus per command name and routes each response to one of two
    /// mailboxes. Replies to StartCommunication go to the waiting mailbox, and pushes armed by
    /// StartListening go to the listen mailbox.
    /// </summary>
    public class DeviceAgent
    {
        MessageMailBox<Response> WaitingResponses 
            = new MessageMailBox<Response>();

        MessageMailBox<Message> ListenResponses 
            = new MessageMailBox<Message>();


        /// <summary>
        /// Keyed by command name, not by channel. Channels whose protocols define the same command
        /// share one status, including its state, trials and timeout.
        /// </summary>
        private readonly Dictionary<string, MessageRequestStatus> CommandIsExpectingDictionary
            = new Dictionary<string, MessageRequestStatus>();

        /// <summary>
        /// Deprecated — does nothing. MailBoxes are initialized in OnNewChannelAdded.
        /// </summary>
        [Obsolete]
        public void InitMessageRequestStatus(ChannelCollection<DirectCommunicatingChannel> channels){}
        
        /// <summary>
        /// Called when a new channel is added to the dictionary to tell to DeviceAgent that the new channel must be initialize for the communication
        /// </summary>
        public bool OnNewChannelAdded(DirectCommunicatingChannel newChannel)
        {
            // Any exception while walking the definitions is reported as false. Entries added
            // before the failure stay in the dictionary.
            try
            {// First, add the new channel message definition to the status dictionary
                foreach (var command in newChannel.Protocol.PayloadFormat.MessageDefMap.Values)
                {
                    // A command that is already known only gains another parent channel. Its max
                    // trials and timeout keep the values from the first channel that defined it.
                    if (!CommandIsExpectingDictionary.ContainsKey(command.Name))
                        CommandIsExpectingDictionary.Add(command.Name, new MessageRequestStatus(
                            name: command.Name, maxTrial: command.Retry, timeout: command.Timeout,
                            initializingChannel: newChannel.Name));
                    else CommandIsExpectingDictionary[command.Name].ParentChannelsList!.Add(newChannel.Name);
                }
                return true;
            }
            catch {
                return false;
            }
        }
        
        /// <summary>
        /// Called when a channel is removed from the DeviceAgent
        /// </summary>
        public bool OnChannelRemoved(string channelIdentifier)
        {
            // ToList snapshots the entries, so removing from the dictionary inside the loop does
            // not break the enumeration.
            foreach (var messageStatus in CommandIsExpectingDictionary.ToList())
            {
                // An entry is dropped only when this channel was one of its parents and was the
                // last one. Because && short-circuits, an unknown channel name leaves every entry
                // untouched.
                if (messageStatus.Value.ParentChannelsList.Remove(channelIdentifier)
                    && messageStatus.Value.ParentChannelsList.Count == 0)
                {
                    CommandIsExpectingDictionary.Remove(messageStatus.Key);
                }
            }
            return true;
        }
        /// <summary>
        /// Called when a channel changes its identifier string
        /// </summary>
        public bool OnChannelNameUpdated(string oldIdentifier, string newIdentifier)
        {
            // Only list elements are replaced here, never dictionary entries, so the dictionary
            // can be enumerated directly. IndexOf renames only the first occurrence.
            foreach (var messageStatus in CommandIsExpectingDictionary)
            {
                var index = messageStatus.Value.ParentChannelsList.IndexOf(oldIdentifier);
                if (index != -1)
                {
                    messageStatus.Value.ParentChannelsList[index] = newIdentifier;
                }
            }
            return true;
        }
        /// <summary>
        /// Called when the protocol of a channel is modified exactly like <see cref="OnChannelChanged(string, DirectCommunicatingChannel)"/>
        /// but SHOULD HAVE exactly the same identifier
        /// </summary>
        public bool OnChannelProtocolUpdated(DirectCommunicatingChannel channelWithNewProtocol)
        {
            // The name is passed as both the old and the new identifier, so the commands are
            // removed and re-read from the new protocol under the same name.
            return OnChannelChanged(channelWithNewProtocol.Name, channelWithNewProtocol);
        }
        /// <summary>
        /// Called when a channel changes its identifier or its protocol behavior
        /// </summary>
        public bool OnChannelChanged(string oldChannelIdentifier, DirectCommunicatingChannel newChannel)
        {
            // OnChannelRemoved always returns true, so the add always runs. Removing first lets a
            // command whose only parent was this channel be recreated with the new protocol's
            // Retry and Timeout.
            return OnChannelRemoved(oldChannelIdentifier) && OnNewChannelAdded(newChannel);
        }
       
        /// <summary>
        /// Called when a received response has been identified
        /// </summary>
        public bool OnResponseReceived(Response response)
        {// If the response is for a device not in the waiting list, discard it
            // The indexer throws KeyNotFoundException for a name no added channel defines. A null
            // list, the default of the Start methods and the value set by the End methods, accepts
            // any channel. The owner is cast to DirectCommunicatingChannel, so other owner types
            // throw InvalidCastException.
            var respondingChannels = CommandIsExpectingDictionary[response.Name].RespondingChannelsList;
            if (respondingChannels != null
                && !respondingChannels.Any(channelName => channelName == ((DirectCommunicatingChannel)response.OwnerChannel).Name))
            {
                return false;
            }
            // If this response is expected by the local (= not a push message)
            if (WaitingResponses.IsExpectingMail(response.Name))
            {
                // If the receiving reply device Agent has timed out waiting until the response, discard it
                if (WaitingResponses.IsTimeoutMail(response.Name)){
                    return false;
                }
                // Send the message to Waiting Response Mailbox
                if (!WaitingResponses.TryAdd(response.Name, response, Globals.MailBoxAddTimeout))
                {// Adding the message to mail box failed, discard the message
                    return false;
                }
                // The waiting mailbox is checked first, so a name expecting in both mailboxes is
                // always delivered there and never to the listen mailbox.
                return true;
            }
            // This reply from the remote host is a push message
            if (ListenResponses.IsExpectingMail(response.Name))
            {// if this message is exepcting, send it to the LPMBox
                // If the receiving request device Agent has timed out waiting until the response, discard it
                if (ListenResponses.IsTimeoutMail(response.Name))
                {
                    return false;
                }
                // Send the message to Listen Response Mailbox
                if (!ListenResponses.TryAdd(response.Name, response, Globals.MailBoxAddTimeout))
                {// Adding the message to mail box failed, discard the message
                    return false;
                }
                return true;
            }
            // unexpected message, discarding
            return false;
        }
        /// <summary>
        /// Must be Deprecated
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private MessageRequestStatus GetRequestStatus(string name)
        {
            return CommandIsExpectingDictionary[name];
        }
        /// <summary>
        /// Must be Deprecated
        /// </summary>
        /// <param name="name"></param>
        /// <param name="state"></param>
        private void SetRequestStatus(string name, RequestState state)
        {
            CommandIsExpectingDictionary[name].State = state;
        }
        /// <summary>
        /// Must be Deprecated
        /// </summary>
        /// <param name="name"></param>
        /// <param name="respondingChannels"></param>
        private void SetRespondingChannels(string name, List<string>? respondingChannels)
        {
            CommandIsExpectingDictionary[name].RespondingChannelsList = respondingChannels;
        }
        /// <summary>
        /// 
        /// Borderline, device Agent sarts communication instead of the device. Device Agent uses
        /// its MessageDef or the Request itself to make the state see the state of the communication.
        /// 
        /// </summary>
        ///   
        public void StartCommunication(Request request, List<string>? respondingChannels = default)
        {
            // Throws KeyNotFoundException when the request name is not defined by any added
            // channel's protocol.
            MessageRequestStatus requestStatus = GetRequestStatus(request.Name);
            // Cannot start waiting if it is already waiting for a response
            if (requestStatus.State != RequestState.NotExpecting)
            {
                throw new InvalidOperationException("Device Agent is already waiting or listening for response of this request");
            }
            // Set the proper state of the request in the dictionary
            SetRequestStatus(request.Name, RequestState.WaitingResponse);
            // Set the respondingChannel
            SetRespondingChannels(request.Name, respondingChannels);
            // Reset the request status for indulgence
            requestStatus.Trials = 0;
            // The request's values overwrite the definition's. EndCommunication does not restore
            // them, so they stay in effect for later uses of this command, including the timeout
            // used by a later StartListening.
            requestStatus.MaxTrials = request.MaxTrials;
            requestStatus.Timeout = request.Timeout;
            // The messagebox state is set to WaitingResponse state (messageMailBoxState will be set to Expecting state)
            WaitingResponses.SetExpectingMail(request.Name);
        }

        public void StartListening(string commandName, List<string>? respondingChannels = default)
        {
            MessageRequestStatus requestStatus = GetRequestStatus(commandName);
            // Cannot start listening if it is already waiting for a response
            if (requestStatus.State != RequestState.NotExpecting)
            {
                throw new InvalidOperationException("Device Agent is already waiting or listening for response of this request");
            }
            // Set the proper state of the commandName in the dictionary
            SetRequestStatus(commandName, RequestState.ListeningResponse);
            // Set the respondingChannel
            SetRespondingChannels(commandName, respondingChannels);
            // Trial Handling is hold by COmmunicator
            requestStatus.Trials = 0;
            // A listen takes pushes until EndListening, so no number of polls that time out marks
            // the listen mail as timed out.
            requestStatus.MaxTrials = int.MaxValue;
            // The messagebox state is set to Listening state (messageMailBoxState will be set to Expecting state)
            ListenResponses.SetExpectingMail(commandName);
        }
        /// <summary>
        /// Fetches the response of the named request from the waiting mailbox, waiting up to the given timeout
        /// or the request's timeout. Throws a <see cref="TimeoutException"/> once the maximum number of trials is reached.
        /// </summary>
        public bool GetResponse(string requestedName, out Response response, int? timeout, CancellationToken cancellationToken)
        {
            MessageRequestStatus requestStatus = GetRequestStatus(requestedName);
            // Can only Take a response if the requestStatus is waiting for a response
            if (requestStatus.State != RequestState.WaitingResponse)
            {
                throw new InvalidOperationException("Device Agent is not waiting for the response of this request");
            }

            // For example, with timeout null and a status Timeout of 500, the take waits up to 500
            // ms. The exception text below always reports the status timeout, even when an
            // explicit timeout was passed.
            int timeoutRequest = timeout ?? requestStatus.Timeout;
            // A trial is counted before the take, on success as well as failure. With MaxTrials 3,
            // attempts 1 and 2 return false and attempt 3 throws.
            requestStatus.Trials++;
            if (!WaitingResponses.TryTake(out response, requestedName, timeoutRequest, cancellationToken))
            {
                if (requestStatus.Trials >= requestStatus.MaxTrials)
                {
                    // Marking the mail as timed out makes OnResponseReceived discard a late reply
                    // rather than put it in the mailbox.
                    WaitingResponses.SetTimeoutMail(requestedName);
                    throw new TimeoutException($"No response can be received from remote system within the timeout period of {requestStatus.Timeout}ms.");
                }
                return false;
            }
            return true;
        }

        public bool GetListenResponse(string requestedName, out Message response, int? timeout, CancellationToken cancellationToken)
        {
            MessageRequestStatus requestStatus = GetRequestStatus(requestedName);
            // Can only Take a response if the requestStatus is waiting for a response
            if (requestStatus.State != RequestState.ListeningResponse)
            {// set the variables to defualt
                // Unlike GetResponse, a name that is not being listened for returns false instead
                // of throwing.
                response = default;
                return false;
            }

            // If the local requests for a response (As a Request, this is not a Listen), use the timeout in the request 
            // (In case an overload for a timeout in the message is provided)
            int timeoutRequest = timeout ?? requestStatus.Timeout;
            requestStatus.Trials++;
            if (!ListenResponses.TryTake(out response, requestedName, timeoutRequest, cancellationToken))
            {
                if (requestStatus.Trials >= requestStatus.MaxTrials)
                {
                    // Reaching MaxTrials does not throw here. The caller sees the same false as an
                    // ordinary miss, but later pushes for this name are now discarded.
                    ListenResponses.SetTimeoutMail(requestedName);
                    response = default;
                    return false;
                }
                return false;
            }
            return true;
        }
        /// <summary>
        /// Ends the communication of the request and resets its waiting state.
        /// </summary>
        public void EndCommunication(Request request)
        {
            MessageRequestStatus requestStatus = GetRequestStatus(request.Name);

            // Reset fields
            SetRequestStatus(request.Name, RequestState.NotExpecting);
            SetRespondingChannels(request.Name, null);
            // Only the waiting mailbox is reset. Trials, MaxTrials and Timeout keep their last
            // values until the next Start call.
            WaitingResponses.ResetExpectingMail(request.Name);
        }
        /// <summary>
        /// Must be Deprecated
        /// </summary>
        /// <param name="CommandName"></param>
        public void EndListening(string CommandName)
        {
            MessageRequestStatus commandStatus = GetRequestStatus(CommandName);

            // Reset fields
            SetRequestStatus(CommandName, RequestState.NotExpecting);
            SetRespondingChannels(CommandName, null);
            // Only the listen mailbox is reset, so a request and a listen on the same command are
            // ended separately.
            ListenResponses.ResetExpectingMail(CommandName);
        }
        public void ResetExpectingStates()
        {
            WaitingResponses.ResetEveryMailState();
            ListenResponses.ResetEveryMailState();
            // Responding channel lists are left as they are here. The next StartCommunication or
            // StartListening overwrites them.
            foreach (var messageStatus in CommandIsExpectingDictionary)
            {
                messageStatus.Value.State = RequestState.NotExpecting;
            }
        }
    }
}
