using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using QuariTix.Toolbox.BaseStructures.MessengerUtilities;
using QuariTix.Toolbox.Messenger.PacketManager.MailBox;
using QuariTix.Toolbox.Messenger.PacketManager.Messages;

namespace QuariTix.Toolbox.Messenger.PacketManager.Devices
{
  /// <summary>
  /// Tracks, per message name, one outstanding request or listen; requested responses go to
  /// WaitingResponses, listened-for messages to ListenResponses, and IsExpectingDictionary holds
  /// trials, timeouts and the request state.
  /// </summary>
  public class ChannelAgent
  {
    MessageMailBox<Response> WaitingResponses = new();
    MessageMailBox<Message> ListenResponses = new();
    Dictionary<string, MessageRequestStatus> IsExpectingDictionary = new Dictionary<string, MessageRequestStatus>();

    public string parentChannelName = "";

    /// <summary>
    /// Manage response sent by other devices to this channel.
    /// </summary>
    public bool OnResponseReceived(Response response)
    {

      // The request mailbox is checked first, so a name expected in both places goes to
      // WaitingResponses.
      if (WaitingResponses.IsExpectingMail(response.Name))
      {
        if (WaitingResponses.IsTimeoutMail(response.Name))
          return false;
        // A false return means the response was not stored and is dropped.
        if (WaitingResponses.TryAdd(response.Name, response, Globals.MailBoxAddTimeout) == false)
          return false;
        return true;
      }
      else if (ListenResponses.IsExpectingMail(response.Name))
      {
        if (ListenResponses.IsTimeoutMail(response.Name))
          return false;
        if (ListenResponses.TryAdd(response.Name, response, Globals.MailBoxAddTimeout) == false)
          return false;
        return true;
      }
      // Names not currently expected, or already timed out, are refused.
      return false;
    }

    private bool CheckIsExisting(string name) => IsExpectingDictionary.ContainsKey(name);
    private bool CheckIsExpected(string name) => IsExpectingDictionary.Keys.Contains(name) && (IsExpectingDictionary[name].State == RequestState.WaitingResponse);
    private bool CheckIsListening(string name) => IsExpectingDictionary.Keys.Contains(name) && (IsExpectingDictionary[name].State == RequestState.ListeningResponse);


    /// <summary>
    /// This method is used to start a message request to the channel. 
    /// The corresponding response will be expected and will timeout after a certain amount of time.
    /// The call to <see cref="GetResponse(string, out Response, CancellationToken, int?)"/>
    ///  will actually wait for it.
    /// </summary>
    /// <param name="request"></param>
    /// <exception cref="InvalidOperationException"></exception>
    public void StartCommunication(Request request)
    {
      // The first call for a name creates its status; later calls reuse it, resetting Trials and
      // refreshing Timeout and MaxTrials.
      if (CheckIsExisting(request.Name) == false)
      {
        IsExpectingDictionary[request.Name] = new MessageRequestStatus(request.Name, request.MaxTrials, request.Timeout, parentChannelName);
        IsExpectingDictionary[request.Name].State = RequestState.WaitingResponse;
        IsExpectingDictionary[request.Name].Trials = 0;
      }
      else
      {
        // Requests and listens share one entry per name, so a pending listen also blocks a request
        // of the same name.
        if (!CheckIsExpected(request.Name) && !CheckIsListening(request.Name))
        {
          IsExpectingDictionary[request.Name].State = RequestState.WaitingResponse;
          IsExpectingDictionary[request.Name].Trials = 0;
          IsExpectingDictionary[request.Name].Timeout = request.Timeout;
          IsExpectingDictionary[request.Name].MaxTrials = request.MaxTrials;
        }
        else
          throw new InvalidOperationException("ChannelAgent is already waiting or listening for response");
      }
      // Reached only after the checks above, so a rejected start leaves the slot state untouched.
      WaitingResponses.SetExpectingMail(request.Name);
    }

    /// <summary>
    /// MaxTrials is always 1 for a listen.
    /// </summary>
    public void StartListening(string commandName, int timeout, List<string> RespondingChannels = null)
    {
      if (CheckIsExisting(commandName) == false)
      {
        // RespondingChannels is stored only when the entry is created; the update path below keeps
        // the earlier list.
        IsExpectingDictionary[commandName] = new MessageRequestStatus(commandName, 1, timeout, parentChannelName, RespondingChannels);
        IsExpectingDictionary[commandName].State = RequestState.ListeningResponse;
        IsExpectingDictionary[commandName].Trials = 0;
      }
      else
      {
        if (!CheckIsExpected(commandName) && !CheckIsListening(commandName))
        {
          IsExpectingDictionary[commandName].State = RequestState.ListeningResponse;
          IsExpectingDictionary[commandName].Trials = 0;
          IsExpectingDictionary[commandName].Timeout = timeout;
          IsExpectingDictionary[commandName].MaxTrials = 1;
        }
        else
          throw new InvalidOperationException("ChannelAgent is already waiting or listening for response");
      }
      ListenResponses.SetExpectingMail(commandName);
    }



    /// <summary>
    /// This method allows to retrieve a response pushed from the remote device to <see cref="OnResponseReceived(Response)"/>
    /// </summary>
    /// <param name="requestedName">Name of the response</param>
    /// <param name="response">Reference on the received response</param>
    /// <exception cref="InvalidOperationException"></exception>
    /// <exception cref="TimeoutException"></exception>
    public bool GetResponse(string requestedName, out Response response, CancellationToken cancellationToken, int? _timeout = null)
    {
      if (!CheckIsExpected(requestedName))
        throw new InvalidOperationException("no request is set");
      // An explicit timeout applies to this call only; the stored Timeout is unchanged and is what
      // the exception message reports.
      var timeout = _timeout ?? IsExpectingDictionary[requestedName].Timeout;

      // Counted before the wait: with MaxTrials 3, the first two failed takes return false and the
      // third throws.
      IsExpectingDictionary[requestedName].Trials++;

      if (!WaitingResponses.TryTake(out response, requestedName, timeout, cancellationToken))
      {
        if (IsExpectingDictionary[requestedName].Trials >= IsExpectingDictionary[requestedName].MaxTrials)
        {
          // From here OnResponseReceived refuses this name, while the entry stays WaitingResponse;
          // EndCommunication must run before StartCommunication accepts the name again.
          WaitingResponses.SetTimeoutMail(requestedName);
          throw new TimeoutException($"No response can be received from remote system within the _timeout period of {IsExpectingDictionary[requestedName].Timeout}ms.");
        }
        else
          return false;
      }
      return true;
    }

    public bool GetListenResponse(string requestedName, out Message response, int _timeout, CancellationToken cancellationToken, List<string> RespondingChannels = null)
    {
      // Each call starts and always ends its own listen, so it throws InvalidOperationException if
      // the name is already awaited or listened for.
      this.StartListening(requestedName, _timeout, RespondingChannels);


      IsExpectingDictionary[requestedName].Trials++;

      bool taken;
      try
      {
        taken = ListenResponses.TryTake(out response, requestedName, _timeout, cancellationToken);
      }
      catch (OperationCanceledException)
      {
        // A cancelled listen is ended like a missed one before the cancellation goes on.
        EndListening(requestedName);
        throw;
      }
      if (!taken)
      {
        // StartListening left Trials 0 and MaxTrials 1, so after the increment this test always
        // holds.
        if (IsExpectingDictionary[requestedName].Trials >= IsExpectingDictionary[requestedName].MaxTrials)
        {
          ListenResponses.SetTimeoutMail(requestedName);
          // EndListening then sets the slot Idle, so late messages are refused either way.
          EndListening(requestedName);
          return false;
        }
        else
        {
          EndListening(requestedName);
          return false;
        }
      }
      EndListening(requestedName);
      return true;
    }


    /// <summary>
    /// End communication fo the specified channel. This will finally be invoked after a message takes has been correctly processed
    /// </summary>
    /// <param name="request"></param>
    public void EndCommunication(Request request)
    {
      // Returns quietly unless a request of the name is pending, so a second call, or one for a
      // name being listened for, does nothing. Mail already queued in the slot stays there for a
      // later take.
      if (!CheckIsExpected(request.Name))
        return;
      WaitingResponses.ResetExpectingMail(request.Name);
      IsExpectingDictionary[request.Name].State = RequestState.NotExpecting;
    }

    /// <summary>
    /// End listening fo the specified command. This will finally be invoked after a message takes has been correctly processed
    /// </summary>
    /// <param name="CommandName"></param>
    public void EndListening(string CommandName)
    {
      if (!CheckIsExpected(CommandName) && !CheckIsListening(CommandName))
        return;
      ListenResponses.ResetExpectingMail(CommandName);
      IsExpectingDictionary[CommandName].State = RequestState.NotExpecting;
    }

    /// <summary>
    /// Only states are reset; queued mail and trial counts are kept.
    /// </summary>
    public void ResetExpectingStates()
    {
      WaitingResponses.ResetEveryMailState();
      ListenResponses.ResetEveryMailState();
      foreach (var kvp in IsExpectingDictionary)
        kvp.Value.State = RequestState.NotExpecting;
    }


  }
}
