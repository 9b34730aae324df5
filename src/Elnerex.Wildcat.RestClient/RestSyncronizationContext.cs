using System.Threading;

namespace Elnerex.Wildcat.RestClient
{
    /// <summary>
    /// The one process-wide context that callbacks are posted to: the one captured by the last
    /// SetSynchronizationContext call.
    /// </summary>
    public static class RestSyncronizationContext
    {
        private static SynchronizationContext _context;

        /// <summary>
        /// Keeps the calling thread's context, or a thread-pool context when the thread has none.
        /// </summary>
        public static void SetSynchronizationContext()
        {
            _context = SynchronizationContext.Current ?? new SynchronizationContext();
        }

        /// <summary>
        /// Queues the callback on the kept context and returns without waiting.
        /// </summary>
        public static void Post(SendOrPostCallback callback, object state)
        {
            _context.Post(callback, state);
        }
    }
}
