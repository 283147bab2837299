using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using NLog;


namespace DalteNo.Logs
{
    /// <summary>
    /// Enables set-then-clear semantics to scope a correlation identifier per-logical-context.
    /// </summary>
    /// <remarks>
    /// This uses <see cref="AsyncLocal{T}"/> semantics to handle the push/pop behavior
    /// required to be async await compliant.
    /// See: https://github.com/dotnet/coreclr/blob/master/src/mscorlib/src/System/Threading/AsyncLocal.cs
    /// For details, and for an API needed to cross over AppDomain boundaries and use the correlation scope across domains:
    /// See: https://github.com/dotnet/coreclr/blob/master/src/mscorlib/src/System/Threading/CallContext.cs
    /// </remarks>
    public static class LoggingContext
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("LoggingContext");
        private static readonly CorrelationIdGenerator IdGenerator = new CorrelationIdGenerator();
        /// <summary>
        /// AsyncLocal gives each async flow its own stack reference, but a child flow that inherits
        /// the stack shares the same Stack instance until one side replaces it.
        /// </summary>
        private static readonly AsyncLocal<Stack<string>> CurrentCorrelationStack = new AsyncLocal<Stack<string>>();


        /// <summary>
        /// Starts a new correlation scope which will last until disposed or stopped manually.
        /// </summary>
        /// <returns></returns>
        public static IDisposable CreateCorrelationScope()
        {
            // Scopes nest: each call pushes, and disposing the returned handle pops back to the
            // enclosing id.
            var correlationId = IdGenerator.Next();

            return CreateCorrelationScopeWithId(correlationId);
        }

        /// <summary>
        /// Starts a new correlation scope with the given <paramref name="correlationId"/> which will
        /// last until disposed or stopped manually.
        /// </summary>
        /// <returns></returns>
        public static IDisposable CreateCorrelationScopeWithId(string correlationId)
        {
            var correlationStack = CurrentCorrelationStack.Value;
            // The stack is created lazily so flows that never open a scope carry no allocation.
            correlationStack = correlationStack == null
                ? new Stack<string>()
                : new Stack<string>(correlationStack.Reverse());
            CurrentCorrelationStack.Value = correlationStack;

            correlationStack.Push(correlationId);

            Logger.Trace(() => $"Transitioning to a new context '{correlationId}'.");

            // Push onto the CorrelationIdContext.
            CorrelationIdContext.Current = correlationId;


            // Callers must dispose scopes in reverse order of creation; disposing out of order
            // pops the wrong id because the stack is not keyed by scope.
            var action = new DisposableAction(Action);

            return action;
        }

        private static void Action()
        {
            var correlationStack = CurrentCorrelationStack.Value;
            // Tolerates extra disposals or disposal on a flow that never pushed.
            if (correlationStack == null || correlationStack.Count == 0)
            {
                return;
            }

            correlationStack = new Stack<string>(correlationStack.Reverse());
            CurrentCorrelationStack.Value = correlationStack;
            correlationStack.Pop();

            if (correlationStack.Count > 0)
            {
                var lastCorrelationId = correlationStack.Peek();
                Logger.Trace(() => $"Restoring previous context '{lastCorrelationId}'.");

                CorrelationIdContext.Current = lastCorrelationId;
            }
            else
            {
                Logger.Trace(() => $"Restoring previous context '<null>'.");

                CorrelationIdContext.Current = null;
                // Clearing the AsyncLocal once the stack is empty stops an empty stack leaking
                // into later flows.
                CurrentCorrelationStack.Value = null;
            }
        }

        private class DisposableAction : IDisposable
        {
            private readonly Action _action;

            private bool _disposed;


            public DisposableAction(Action action)
            {
                _action = action;
            }


            #region IDisposable Implementation

            public void Dispose()
            {
                // Guards against double Dispose so one scope never pops two entries.
                if (_disposed)
                {
                    return;
                }

                _disposed = true;

                _action();
            }

            #endregion
        }
    }
}
