/*
 * Lets callers stop waiting on tasks when a token is cancelled, and runs an operation against a
 * delay to enforce a deadline. Observe marks faults as seen on tasks that may be abandoned, and
 * Wait, Result and Deadline build on each other.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DordeVia {
    internal static class CancellableIo {
        internal static void Observe(Task task) {
            // Runs only when the task faults, and reading Exception marks the fault observed.
            _ = task.ContinueWith(failed => {
                GC.KeepAlive(failed.Exception);
            }, CancellationToken.None,
               TaskContinuationOptions.NotOnRanToCompletion |
               TaskContinuationOptions.NotOnCanceled |
               TaskContinuationOptions.ExecuteSynchronously,
               TaskScheduler.Default);
        }

        internal static async Task Wait(Task task, CancellationToken cancel) {
            Observe(task);
            cancel.ThrowIfCancellationRequested();
            if (task.IsCompleted) { await task.ConfigureAwait(false); cancel.ThrowIfCancellationRequested(); return; }
            var stopped = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Cancellation completes the helper task, so WhenAny returns without waiting for task.
            using (cancel.Register(() => stopped.TrySetResult(true))) await Task.WhenAny(task, stopped.Task).ConfigureAwait(false);
            cancel.ThrowIfCancellationRequested();
            // Only a finished task gets here, so awaiting rethrows its fault.
            await task.ConfigureAwait(false);
            cancel.ThrowIfCancellationRequested();
        }

        internal static async Task<T> Result<T>(Task<T> task, CancellationToken cancel) {
            await Wait(task, cancel).ConfigureAwait(false);
            // Wait already proved completion, so GetResult returns at once and rethrows the fault
            // unwrapped.
            return task.GetAwaiter().GetResult();
        }

        internal static async Task<T> Deadline<T>(Func<CancellationToken,Task<T>> operation, int milliseconds, CancellationToken cancel, Func<int,CancellationToken,Task> wait) {
            // Separate sources let the final cancels stop the operation after a timeout and the
            // delay after success.
            using (var stop = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            using (var timer = CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
                var root = operation(stop.Token); Observe(root);
                var timeout = wait(milliseconds, timer.Token); Observe(timeout);
                try {
                    // WhenAny never faults, so Wait adds only the caller's cancellation.
                    await Wait(Task.WhenAny(root, timeout), cancel).ConfigureAwait(false);
                    if (!root.IsCompleted) { await timeout.ConfigureAwait(false); throw new TimeoutException("VPN control operation timed out"); }
                    return await Result(root, cancel).ConfigureAwait(false);
                } finally { stop.Cancel(); timer.Cancel(); }
            }
        }
    }
}
