using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace QuariTix.Toolbox.Messenger.PacketManager.Devices
{
  /// <summary>
  /// A collection of communication channel to access multiple sinks of a similar type,
  /// but identifiable by different identifiers (like multiple equal communication drivers but for different serial ports).
  /// </summary>
  /// <typeparam name="T">The type of sink the channel is about to serve for communication.</typeparam>
  public class ChannelCollection<T> : IReadOnlyCollection<T> where T : IChannel
  {
    /// <summary>
    /// A List, so Start, Stop and enumeration follow insertion order. The indexer uses
    /// SingleOrDefault, so two channels with equal identifiers make a lookup throw
    /// InvalidOperationException.
    /// </summary>
    private ICollection<T> Channels;

    /// <summary>
    /// Returns the number of channels represented by this collection.
    /// </summary>
    public Int32 Count => this.Channels.Count;

    /// <summary>
    /// Returns the collection entry with the specified identifier, or null if it is not present in the collection.
    /// </summary>
    /// <param name="identifier">The identifier of the requested channel</param>
    public T this[Object identifier] => this.Channels.SingleOrDefault(dev => Object.Equals(dev.Identifier, identifier));

    // Constructors

    /// <summary>
    /// Initializes a new instance of the communication channel list.
    /// </summary>
    public ChannelCollection() => this.Channels = new List<T>();

    /// <summary>
    /// Initializes a new instance of the communication channel list using the specified collection.
    /// </summary>
    /// <param name="channels">Channels to initialize the collection with</param>
    public ChannelCollection(IEnumerable<T> channels) => this.Channels = new List<T>(channels);

    /// <summary>
    /// Initializes a new instance of the communication channel list using the specified collection.
    /// </summary>
    /// <param name="identifiers">Collection for the constructor of the <typeparamref name="T"/>Channels entries</param>
    /// <param name="additionalParams">Additional construction parameters for the <typeparamref name="T"/> constructor</param>
    public ChannelCollection(IEnumerable<Object> identifiers, params Object[] additionalParams)
    {
      this.Channels = new List<T>();
      // construct a paramter array for the T constructor;
      var CtorParams = new List<Object> { 0 };
      // Index 0 holds a placeholder that each identifier replaces, so T is built as T(identifier,
      // additionalParams...).
      CtorParams.AddRange(additionalParams);

      // When called with a count, identifiers are boxed Int32 values 1 to count, so T needs a
      // constructor whose first parameter accepts an Int32.
      foreach (var identifier in identifiers)
      {
        try
        {
          CtorParams[0] = identifier; // pass the identifier as first param, actually
          // Activator picks a constructor by the runtime argument types; identifiers with no match
          // are skipped, so Count can end below the number of identifiers. Exceptions thrown
          // inside a matching constructor arrive wrapped in TargetInvocationException and are not
          // caught.
          this.Channels.Add((T)Activator.CreateInstance(typeof(T), CtorParams.ToArray()));
        }
        catch (MissingMethodException)
        {
        }
      }
    }

    /// <summary>
    /// Initializes a new instance of the communication channel list using the specified collection.
    /// </summary>
    /// <param name="channelCount">Number of channels to create</param>
    /// <param name="channelConstructionParams">Construction parameters for the channel</param>
    public ChannelCollection(Int32 channelCount, params Object[] channelConstructionParams)
        : this(Enumerable.Range(1, channelCount).Cast<Object>(), channelConstructionParams)
    {
    }

    /// <summary>
    /// Adds a communication sink channel to the collection.
    /// </summary>
    /// <param name="channel">The channel to add</param>
    public void Add(T channel) => this.Channels.Add(channel);

    /// <summary>
    /// Removes the specified channel from the collection.
    /// </summary>
    /// <param name="channel">The channel to remove</param>
    public void Remove(T channel) => this.Channels.Remove(channel);

    /// <summary>
    /// Starts all communication channel of this collection.
    /// </summary>
    public void Start()
    {
      // Channels start one after another; an exception stops the loop and leaves the rest
      // unstarted.
      foreach (var channel in this.Channels)
        channel.Start();
    }

    /// <summary>
    /// Stops all communication channel of this collection.
    /// </summary>
    public void Stop()
    {
      // Each Stop waits for its worker to finish, so the stops run one after another.
      foreach (var channel in this.Channels)
        channel.Stop();
    }

    /// <summary>
    /// Add or Remove during enumeration makes the underlying List enumerator throw
    /// InvalidOperationException.
    /// </summary>
    public IEnumerator<T> GetEnumerator()
    {
      foreach (var channel in this.Channels)
        yield return channel;
    }

    IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
  }
}
