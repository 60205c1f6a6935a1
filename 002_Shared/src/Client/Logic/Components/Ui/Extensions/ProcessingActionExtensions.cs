using System.Threading;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Ui.Extensions
{
    public static class ProcessingActionExtensions
    {
        /// <summary>
        /// The task gives true once processing is done and Processing is false, and false if the
        /// timeout in milliseconds passes first. A timeout of 0 waits forever.
        /// </summary>
        public static Task<bool> CreateCompletionTaskAsync(this IProcessingAction processingAction,
                                                           int timeout = 0)
        {
            var locker = new object();
            var taskCompletionSource = new TaskCompletionSource<bool>();
            var cancellationTokenSource = new CancellationTokenSource(timeout == 0 ? Timeout.Infinite : timeout);

            processingAction.OnProcessingDone += processingDone;
            cancellationTokenSource.Token.Register(canceled);

            return taskCompletionSource.Task;

            void processingDone()
            {
                lock (locker)
                {
                    // The lock and this check stop a done event from completing the task after the
                    // cancel path has already run.
                    if (taskCompletionSource.Task.IsCompleted)
                        return;

                    // A done event while still processing is ignored, and the wait continues.
                    if (processingAction.Processing)
                        return;

                    cancellationTokenSource.Dispose();
                    removeCallback();

                    taskCompletionSource.TrySetResult(true);
                }
            }

            void removeCallback()
            {
                processingAction.OnProcessingDone -= processingDone;
            }

            void canceled()
            {
                lock (locker)
                {
                    // TrySetResult does not throw if the task has already completed.
                    taskCompletionSource.TrySetResult(false);
                    cancellationTokenSource.Dispose();
                    removeCallback();
                }
            }

        }
    }
}
