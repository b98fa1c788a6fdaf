using System;
using System.Linq.Expressions;

using QuariTix.Toolbox.Messenger.PacketManager.Messages;

using System.Threading;
using System.Threading.Tasks;

namespace QuariTix.Toolbox.Messenger.PacketManager.Devices {
    /// <summary>
    /// Holds the steps run for one message: an optional setup step, the main action and an optional
    /// follow-up step. A plain Action&lt;Message&gt; converts to a task with only the main action.
    /// </summary>
    public class ChannelTask {
        public Action<Message> Action { get; private set; }
        public Action<Message> PreAction { get; private set; }
        public Action<Message> PostAction { get; private set; }

        public ChannelTask(Action<Message> action) : this(action, null, null) { }

        private CancellationTokenSource ActionCancel = new();

        public ChannelTask(Action<Message> action, Action<Message> preAction, Action<Message> postAction) {
            Action = action;
            PreAction = preAction;
            PostAction = postAction;
        }

        public static implicit operator ChannelTask(Action<Message> action) {
            return new ChannelTask(action);
        }

        /// <summary>
        /// Runs synchronously in fixed order (setup, action, follow-up) on the caller's thread.
        /// Null steps are skipped.
        /// </summary>
        public void Run(Message message) {
            PreAction?.Invoke(message);
            Action?.Invoke(message);
            PostAction?.Invoke(message);
        }

        /// <summary>
        /// The returned task covers every stage: it ends after the last step, and a failed or
        /// cancelled step faults it and skips the steps after it.
        /// </summary>
        public Task RunAsync(Message message) {
            Task first = null;
            Task last = null;
            if (PreAction == null) {
                first = last = new Task(() => Action(message), ActionCancel.Token, TaskCreationOptions.LongRunning);
            } else {
                first = new Task(() => PreAction(message), ActionCancel.Token, TaskCreationOptions.LongRunning);
                // The main action runs as a continuation once setup has succeeded; GetResult
                // rethrows a failed or cancelled setup instead.
                last = first.ContinueWith((firstStage) => {
                    firstStage.GetAwaiter().GetResult();
                    Action(message);
                });
            }

            if (PostAction != null) {
                // Attached to the main action, so the follow-up runs after it and only when it
                // succeeded.
                last = last.ContinueWith((mainStage) => {
                    mainStage.GetAwaiter().GetResult();
                    PostAction(message);
                });
            }


            first.Start(TaskScheduler.Default);
            return last;
        }
    }
}
