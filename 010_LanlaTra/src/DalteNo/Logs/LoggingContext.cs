/*
 * Manages nested correlation scopes per async flow. Opening a scope pushes an id onto a flow-local
 * stack and makes it the current id. Disposing the returned handle pops it and restores the
 * previous id, or clears both when none remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DalteNo.Logs
{
    public static class LoggingContext
    {
        private static readonly CorrelationIdGenerator IdGenerator = new CorrelationIdGenerator();
        /// <summary>
        /// Stacks are copied before every change, because AsyncLocal shares the same reference with
        /// child flows; mutating in place would leak pushes and pops between flows.
        /// </summary>
        private static readonly AsyncLocal<Stack<CorrelationId>> CurrentCorrelationStack = new AsyncLocal<Stack<CorrelationId>>();

        public static IDisposable CreateCorrelationScope()
        {
            return CreateCorrelationScopeWithId(IdGenerator.Next());
        }

        public static IDisposable CreateCorrelationScopeWithId(CorrelationId correlationId)
        {
            var correlationStack = CurrentCorrelationStack.Value;

            // Stack enumeration yields the top first, so reversing before constructing rebuilds an
            // identical copy.
            correlationStack = correlationStack == null
                ? new Stack<CorrelationId>(1)
                : new Stack<CorrelationId>(correlationStack.Reverse());
            CurrentCorrelationStack.Value = correlationStack;

            correlationStack.Push(correlationId);
            CorrelationIdContext.Current = correlationId;

            return new DisposableAction(Action);
        }

        /// <summary>
        /// Pops the top of the current flow's stack, whichever id that is, rather than the id the
        /// scope was opened with.
        /// </summary>
        private static void Action()
        {
            var correlationStack = CurrentCorrelationStack.Value;

            if (correlationStack != null)
            {
                if (correlationStack.Count > 0)
                {
                    correlationStack = new Stack<CorrelationId>(correlationStack.Reverse());
                    CurrentCorrelationStack.Value = correlationStack;
                    correlationStack.Pop();

                    if (correlationStack.Count > 0)
                    {
                        CorrelationIdContext.Current = correlationStack.Peek();
                        return;
                    }

                    // Once the stack is empty, the stack is reset to null and the current id to
                    // the default value.
                    CorrelationIdContext.Current = default(CorrelationId);
                    CurrentCorrelationStack.Value = null;
                }
            }
        }

        /// <summary>
        /// Runs its action only on the first Dispose call; later calls do nothing.
        /// </summary>
        private class DisposableAction : IDisposable
        {
            private readonly Action _action;
            private bool _disposed;

            public DisposableAction(Action action)
            {
                _action = action;
            }

            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                _action();
            }
        }
    }
}
