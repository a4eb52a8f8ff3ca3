using System;
using System.Threading;

namespace FentaLix
{
    /// <summary>
    /// Marshals work onto AutoCAD's main thread, where the drawing may be touched. The palette's
    /// web view and the agent's network calls run elsewhere and come back through here.
    /// </summary>
    internal static class MainThread
    {
        static SynchronizationContext context;
        static int threadId;

        /// <summary>Called once from the plug-in's start, which runs on the main thread.</summary>
        public static void Capture()
        {
            context = SynchronizationContext.Current;
            threadId = Thread.CurrentThread.ManagedThreadId;
        }

        public static T Invoke<T>(Func<T> f)
        {
            // Already on the main thread, or no message loop to post to (core console): call directly.
            if (context == null || Thread.CurrentThread.ManagedThreadId == threadId) return f();
            T result = default(T);
            Exception error = null;
            context.Send(_ =>
            {
                try { result = f(); }
                catch (Exception ex) { error = ex; }
            }, null);
            if (error != null) throw error;
            return result;
        }
    }
}
