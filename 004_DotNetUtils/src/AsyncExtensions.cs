/*
 * Makes a SynchronizationContext awaitable, so `await context;` resumes the rest of the method on
 * that context, or continues at once when already running on it.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace DotNetUtils
{
    public static class AsyncExtensions
    {
        public static SynchronizationContextAwaiter GetAwaiter(this SynchronizationContext context)
        {
            return new SynchronizationContextAwaiter(context);
        }
    }

    public struct SynchronizationContextAwaiter : INotifyCompletion
    {
        /// <summary>
        /// One shared delegate casts the posted state back to the continuation and runs it, so
        /// posting allocates no closure.
        /// </summary>
        private static readonly SendOrPostCallback _postCallback = state => ((Action) state)();
        private readonly SynchronizationContext _context;

        public SynchronizationContextAwaiter(SynchronizationContext context)
        {
            this._context = context;
        }

        public bool IsCompleted => _context == SynchronizationContext.Current;

        public void OnCompleted(Action continuation)
        {
            (_context ?? new SynchronizationContext()).Post(_postCallback, continuation);
        }

        public void GetResult()
        {
        }
    }
}
