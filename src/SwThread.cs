using System;
using System.Windows.Forms; // WindowsFormsSynchronizationContext

namespace WelteRa
{
    /// <summary>
    /// Posts work to the thread that created this instance, through a
    /// WindowsFormsSynchronizationContext, so callers on other threads can hand work over.
    /// </summary>
    internal sealed class SwThread
    {
        private readonly WindowsFormsSynchronizationContext context;
        private volatile bool stopped;

        public SwThread()
        {
            // The context is created on the calling thread, so constructing this on the UI thread
            // makes posted work run there.
            context = new WindowsFormsSynchronizationContext();
        }

        /// <summary>
        /// Queues an action behind any pending work. False when the add-in is shutting down,
        /// so the caller can settle whatever the action would have.
        /// </summary>
        public bool Post(Action action)
        {
            if (stopped)
            {
                return false;
            }

            try
            {
                // The action runs later, so the stopped check is repeated inside RunPosted; work
                // queued before Stop is skipped, not run.
                context.Post(_ => RunPosted(action), null);
                return true;
            }
            catch (Exception ex)
            {
                // A failed post is logged and reported as false instead of thrown, so the caller
                // settles the work itself.
                SyncLog.Write("Could not post work to the SOLIDWORKS main thread", ex);
                return false;
            }
        }

        /// <summary>
        /// Stops accepting work. What is already queued is dropped rather than run.
        /// </summary>
        public void Stop()
        {
            // The flag is set before disposing so that Post refuses new work before the context
            // goes away.
            stopped = true;
            context.Dispose();
        }

        private void RunPosted(Action action)
        {
            if (stopped)
            {
                return;
            }

            try
            {
                action();
            }
            catch (Exception ex)
            {
                // One failing action must not stop the ones behind it.
                SyncLog.Write("Posted work failed", ex);
            }
        }
    }
}
