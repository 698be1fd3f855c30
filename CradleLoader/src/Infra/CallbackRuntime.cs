/*
 * Queues actions for the main thread in two lists that swap roles on every Drain, so callbacks
 * added while a batch runs wait for the next Drain. CaptureMainThread must run first for Enqueue's
 * thread check to apply; until then mainThreadId is -1 and calls from any thread are accepted.
 * Drain and Invoke catch exceptions one handler at a time and pass them to the error reporter.
 */
using System;
using System.Collections.Generic;

namespace CradleLoader.Infra
{
    /// <summary>
    /// Callback delivery is confined to the Unity main thread. Callbacks are queued and run when the queue is drained; a callback enqueued from another thread is logged and dropped.
    /// </summary>
    internal static class CallbackRuntime
    {
        private static List<Action> pending = new List<Action>(8);
        // The other buffer, already drained, kept so steady-state enqueueing does not allocate. Enqueueing during a drain lands in the other list, so the buffer being iterated is never written to.
        private static List<Action> spare;
        /// <summary>
        /// Stays -1 until CaptureMainThread runs, which turns the thread check in Enqueue off.
        /// </summary>
        private static int mainThreadId = -1;

        /// <summary>
        /// Records the calling thread as the main thread; call it from the Unity main thread.
        /// </summary>
        internal static void CaptureMainThread()
        {
            mainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Off the main thread the callback is dropped rather than deferred to a later drain, and an error is logged.
        /// </summary>
        internal static void Enqueue(Action dispatch)
        {
            // Before CaptureMainThread the check is skipped entirely and every call is queued.
            if (mainThreadId != -1 && System.Threading.Thread.CurrentThread.ManagedThreadId != mainThreadId)
            {
                Plugin.Logger.LogError($"[CradleLoader] Callback enqueued off the Unity main thread; callbacks are main-thread only, so this one is dropped.{Environment.NewLine}{Environment.StackTrace}");
                return;
            }
            pending.Add(dispatch);
        }

        /// <summary>
        /// The queue is swapped before dispatch: anything a callback enqueues during the drain runs in a later pass. A failing callback is reported and does not stop the others.
        /// </summary>
        internal static void Drain()
        {
            if (pending.Count == 0)
            {
                return;
            }
            List<Action> batch = pending;
            // Spare is null before the first Drain has finished, so a new list is allocated only
            // then; later drains reuse the recycled batch.
            pending = spare ?? new List<Action>(8);
            spare = null;
            try
            {
                // An index loop over batch, which is no longer the pending list, so Enqueue calls
                // made by these callbacks cannot change it mid-loop.
                for (int i = 0; i < batch.Count; i++)
                {
                    try
                    {
                        batch[i]();
                    }
                    catch (Exception e)
                    {
                        CLAPI.Errors.Report(e, "Callback dispatch");
                    }
                }
            }
            finally
            {
                // The finally clears and recycles the batch even if Report throws, so the next
                // Drain has a spare list.
                batch.Clear();
                spare = batch;
            }
        }

        /// <summary>
        /// Invokes the handler and reports any exception under the given label.
        /// </summary>
        internal static void Invoke<TData>(EventHandler<TData> handler, object sender, TData data, string label)
        {
            try
            {
                // An exception is reported under label and not rethrown, so the caller continues.
                handler(sender, data);
            }
            catch (Exception e)
            {
                CLAPI.Errors.Report(e, label);
            }
        }
    }
}
