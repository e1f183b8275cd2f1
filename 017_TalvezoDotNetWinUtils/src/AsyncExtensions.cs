/*
 * Makes a SynchronizationContext awaitable, so that `await context` runs the rest of the method on
 * that context. If the code is already on that context, the awaiter reports completion and the
 * method carries on inline. Otherwise OnCompleted posts the continuation. A null context falls
 * back to a default SynchronizationContext, whose Post queues work to the thread pool.
 */
using System;
using System.Threading;
using System.Runtime.CompilerServices;

namespace Talvezo.DotNet.WinUtils
{

    public static class AsyncExtensions
    {
        public static SynchronizationContextAwaiter GetAwaiter(this SynchronizationContext context)
        {
            return new SynchronizationContextAwaiter(context);
        }
    }

    public struct SynchronizationContextAwaiter : System.Runtime.CompilerServices.INotifyCompletion
    {
        /// <summary>
        /// One cached delegate serves every await, and the continuation travels as the post state.
        /// </summary>
        private static readonly SendOrPostCallback _postCallback =
            state => ((Action)state)();

        private readonly SynchronizationContext _context;

        public SynchronizationContextAwaiter(SynchronizationContext context)
        {
            _context = context;
        }

        public bool IsCompleted => _context == SynchronizationContext.Current;

        public void OnCompleted(Action continuation) => (_context ?? new SynchronizationContext()).Post(_postCallback, continuation);

        public void GetResult() { }

        /// <summary>The awaiter awaited itself (await context.GetAwaiter()).</summary>
        public SynchronizationContextAwaiter GetAwaiter() => this;
    }
}
