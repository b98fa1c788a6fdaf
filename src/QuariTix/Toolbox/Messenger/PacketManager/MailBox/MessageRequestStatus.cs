/*
 * Mutable record tracking one named request's state, trial count, retry limit and timeout, which
 * ChannelAgent updates in place across start, get and end calls.
 */
using System.Collections.Generic;

namespace QuariTix.Toolbox.Messenger.PacketManager.MailBox
{
  public record MessageRequestStatus
  {
    public string MessageName;
    public RequestState State;
    public int MaxTrials { get; internal set; }
    public int Trials { get; set; }
    public int Timeout { get; set; }
    public List<string> ParentChannelsList;
    public List<string> RespondingChannelsList;

    public MessageRequestStatus(string name, int maxTrial, int timeout, string initializingChannel, List<string> respondingChannels = null)
    {
      MessageName = name;
      State = RequestState.NotExpecting;
      MaxTrials = maxTrial;
      Trials = 0;
      Timeout = timeout;
      // The list starts with the channel that created this status.
      ParentChannelsList = [initializingChannel];
      RespondingChannelsList = respondingChannels;
    }
  }
}
