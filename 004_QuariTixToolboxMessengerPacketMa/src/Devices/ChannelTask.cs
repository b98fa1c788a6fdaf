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
        /// The returned task covers only the first stage. The continuations are not returned, so
        /// awaiting the result does not wait for the action or follow-up.
        /// </summary>
        public Task RunAsync(Message message) {
            Task t = null;
            if (PreAction == null) {
                t = new Task(() => Action(message), ActionCancel.Token, TaskCreationOptions.LongRunning);
            } else {
                t = new Task(() => PreAction(message), ActionCancel.Token, TaskCreationOptions.LongRunning);
                // The main action runs as a continuation once setup has finished.
                t.ContinueWith((firstStage) => {
                    if (firstStage.IsCompleted) {
                        Action(message);
                    }
                });
            }

            if (PostAction != null) {
                // Attached to the first-stage task, so the follow-up can run alongside the main
                // action.
                t.ContinueWith((action) => {
                    if (action.IsCompleted) {
                        PostAction(message);
                    }
                });
            }


            t.Start(TaskScheduler.Default);
            return t;
        }
    }
}
