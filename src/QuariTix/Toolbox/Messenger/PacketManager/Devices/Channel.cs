using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuariTix.Toolbox.Messenger.PacketManager.Devices
{
  /// <summary>
  /// Abstract class of a <see cref="IChannel"/> providing abstraction
  /// and implementation to periodically read and/or write data from and/or to the IChannel sink.
  /// </summary>
  public abstract class Channel : IChannel
  {
    /// <summary>
    /// Periods are in milliseconds and are passed to Thread.Sleep between passes.
    /// </summary>
    protected static readonly Int32 DefaultContinuousTaskPeriod = 100;
    protected static readonly Int32 MinimumContinuousTaskPeriod = 10;
    private Int32 continuousTaskPeriod = DefaultContinuousTaskPeriod;
    private Task backgroundTask;
    /// <summary>
    /// Serves both as the IsStarted flag and as the gate the worker waits on before each pass.
    /// </summary>
    private readonly EventWaitHandle ChannelActive = new ManualResetEvent(false);

    public Action ChannelForciblyClosed;


    /// <summary>
    /// Gets, if the channel has been properly started.
    /// </summary>
    public Boolean IsStarted => ChannelActive.WaitOne(0);

    /// <summary>
    /// Gets the cancellation source, which is used to cancel the
    /// channel's background process.
    /// </summary>
    protected CancellationTokenSource ChannelCancelSource { get; private set; }

    /// <summary>
    /// Gets or sets the identifier for the data sink.
    /// </summary>
    public Object Identifier { get; set; }

    // Constructors

    public Channel(Object identifier)
    {
      this.Identifier = identifier;
      this.ChannelCancelSource = new CancellationTokenSource();
    }

    public Channel() : this(null)
    {
    }

    #region Object overrides

    public override String ToString()
    {
      if (this.Identifier is null)
        return this.GetType().Name;
      return $"{this.GetType().Name}<{this.Identifier}>";
    }

    #endregion

    public virtual void Start()
    {
      if (this.IsStarted)
        return;
      // A cancelled source cannot be reset, so a Start after Stop needs a fresh one.
      if (this.ChannelCancelSource.IsCancellationRequested)
      {
        this.ChannelCancelSource?.Dispose();
        this.ChannelCancelSource = new CancellationTokenSource();
      }
      // LongRunning asks for a dedicated thread, since the worker blocks in waits and sleeps for
      // the channel's whole life.
      this.backgroundTask = Task.Factory.StartNew(
          this.ContinuousTaskWorker,
          this.ChannelCancelSource.Token,
          TaskCreationOptions.PreferFairness | TaskCreationOptions.LongRunning,
          TaskScheduler.Default);
      // Set only after the task exists; the worker waits on this handle, so ContinuousTask never
      // runs before the handle is set.
      this.ChannelActive.Set();
    }

    public virtual void Stop()
    {
      if (!this.IsStarted)
        return;
      // Cleared before cancelling so IsStarted reads false at once; Wait then blocks until the
      // worker ends, and an exception rethrown by ContinuousTask surfaces here wrapped in an
      // AggregateException.
      this.ChannelActive.Reset();
      this.ChannelCancelSource.Cancel();
      this.backgroundTask.Wait();
    }

    /// <summary>
    /// Attempts to execute the assumed to be periodic task of this instance.
    /// If this attempt fails due to being not implemented, the periodic background process
    /// started in <see cref="Channel.Start()"/> ends.
    /// This method has to be overwritten by the actual instance to provide the intended behavior.
    /// </summary>
    protected virtual void ContinuousTask() => throw new NotImplementedException();

    protected void SetContinuousTaskPeriod(Int32 period)
    {
      // 10 ms is the smallest accepted period.
      if (period < MinimumContinuousTaskPeriod)
        throw new ArgumentOutOfRangeException();
      this.continuousTaskPeriod = period;
    }

    protected void ResetContinuousTaskPeriod() => this.SetContinuousTaskPeriod(DefaultContinuousTaskPeriod);

    private void ContinuousTaskWorker()
    {
      do
      {
        // Index 0 means the channel is active; the cancellation handle, index 1, ends the loop.
        if (WaitHandle.WaitAny(new WaitHandle[]
        {
                    this.ChannelActive, this.ChannelCancelSource.Token.WaitHandle
        }) != 0)
          break;
        try
        {
          this.ContinuousTask();
        }
        catch (NotImplementedException)
        {
          // The base ContinuousTask throws this, so without an override the worker ends after its
          // first pass while IsStarted stays true.
          break;
        }
        catch (OperationCanceledException)
        {
          break;
        }
        catch (Exception)
        {
          throw;
        }
        // The sleep follows the work, so one cycle lasts work time plus period: a 30 ms pass with
        // the default 100 ms period repeats about every 130 ms. The period is read each pass, so a
        // change applies from the next sleep.
        Thread.Sleep(this.continuousTaskPeriod);
      } while (true);
    }
  }
}
