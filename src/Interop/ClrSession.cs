using System;
using System.Collections.Concurrent;

namespace Interop
{
    /// <summary>
    /// Records the last error of a failed export. Each managed thread has its own session, keyed by
    /// its managed thread id, so a native caller reads the error of its own call.
    /// </summary>
    internal sealed class ClrSession
    {
        private static readonly ConcurrentDictionary<int, ClrSession> Sessions = new ConcurrentDictionary<int, ClrSession>();
        private Exception _lastError;

        internal static ClrSession Instance => GetDefault();

        /// <summary>
        /// The session of the calling thread, created on its first use.
        /// </summary>
        internal static ClrSession GetDefault()
        {
            return Sessions.GetOrAdd(Environment.CurrentManagedThreadId, id => new ClrSession());
        }

        /// <summary>
        /// The session of the thread with that managed thread id, or null when that thread has none.
        /// </summary>
        internal static ClrSession GetSession(int id)
        {
            Sessions.TryGetValue(id, out ClrSession session);
            return session;
        }

        internal static int GetHResult(Exception exception)
        {
            return exception.HResult;
        }

        /// <summary>
        /// A later error replaces an earlier one.
        /// </summary>
        internal void LogCallBackError(Exception exception)
        {
            _lastError = exception;
        }

        internal void Error(Exception exception) => LogCallBackError(exception);

        internal Exception GetLastError()
        {
            return _lastError;
        }

        internal void ClearLastError()
        {
            _lastError = null;
        }
    }
}
