using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using DalteNo.CommonConfig;
using DalteNo.Utilities;

namespace LanlaTra.Sensors.Utilities
{
    /// <summary>
    /// Utility class that maps a delegate to the corresponding container class
    /// </summary>
    public class DelegateHelper : IDelegateHelper
    {
        private readonly IConfig _config;

        public DelegateHelper(IConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Get the container class associated with the instrumentation framework.
        /// This class name is read from the config.
        /// </summary>
        /// <exception cref="Exception">Throws if the container class cannot be found by the type system.</exception>
        public Type GetContainerClass()
        {
            var className = _config.GetStringValue("agent.dotnet.secret.instrumentation_container_class");
            // Looks only in the assembly that defines System.Object, so a class name belonging to
            // any other assembly resolves to null and throws below.
            var containerClass = typeof(object).Assembly.GetType(className);
            if (containerClass == null)
            {
                throw new Exception("Could not find container class [" + className +
                                    "] in core assembly. This is a critical error that will prevent this application from being analyzed.");
            }
            return containerClass;
        }

        /// <summary>
        /// A variant of __CreateDelegateInstance that allows us to wrap the callback in a debugging helper
        /// </summary>
        /// <param name="delegateName">Delegate name</param>
        /// <param name="callback">The callback method. Must have a single argument of type [object]</param>
        public void CreateAndPopulateInstanceObjectDelegate(string delegateName, Action<object> callback)
        {
            if (_config.GetBoolValue("agent.dotnet.secret.debug_delegate_workaround"))
            {
                Logging.LogWarning("Callback " + delegateName + " will be wrapped in a debug safe delegate. This will harm performance.");
                // Adds a thread hop and two full thread-static snapshots to every invocation.
                callback = WrapDebugHelper(callback);
            }
            CreateAndPopulateInstanceDelegate(delegateName, callback);
        }

        /// <summary>
        /// A variant of __CreateDelegateInstance to support the CLR helper.
        /// </summary>
        /// <param name="delegateName">Delegate name</param>
        /// <param name="callback">The callback method. Must have a single argument of type boolean</param>
        public void CreateAndPopulateInstanceBoolDelegate(string delegateName, Action<bool> callback)
        {
            CreateAndPopulateInstanceDelegate(delegateName, callback);
        }

        /// <summary>
        /// A variant of __CreateDelegateInstance to support a boolean flag.
        /// </summary>
        /// <param name="delegateName">Delegate name</param>
        /// <param name="callback">The flag value.</param>
        public void CreateAndPopulateInstanceFlagDelegate(string delegateName, Func<bool> callback)
        {
            CreateAndPopulateInstanceDelegate(delegateName, callback);
        }

        /// <summary>
        /// Create an instance of a delegate and set it in the container class
        /// </summary>
        private void CreateAndPopulateInstanceDelegate(string delegateName, Delegate callback)
        {
            var type = GetContainerClass();

            // DeclaringType can be null for dynamic methods; the name then starts with just the
            // dot.
            string debugMethodName = callback.Method.DeclaringType?.FullName + "." + callback.Method.Name;
            Logging.LogVerbose("Mapping callback delegate [" + delegateName + "] to [" + debugMethodName + "] in container [" + type.FullName + "]");

            // The target must be a public static field whose delegate type is compatible with the
            // callback's signature, or CreateDelegate throws.
            var field = type.GetField(delegateName, BindingFlags.Public | BindingFlags.Static);
            if (field == null)
            {
                throw new DelegateHelperException("Failed to get delegate field '" + delegateName + "' on type '" +
                                                  type.Name + "'.");
            }
            // Builds a fresh delegate of the field's exact type from the callback's target and
            // method; the field type differs from Action/Func, so the callback cannot be assigned
            // directly.
            var deleg = Delegate.CreateDelegate(field.FieldType, callback.Target, callback.Method);
            field.SetValue(null, deleg);
        }

        /// <summary>
        /// Returns a delegate that wraps the input delegate in thread context verification and state restoration logic after invocation
        /// </summary>
        /// <param name="callback"></param>
        /// <returns>A wrapped delegate with some debugging info</returns>
        private static Action<object> WrapDebugHelper(Action<object> callback)
        {
            var helper = new DebugHelper(callback); // This object cannot be part of DI itself for ordering reasons (need access to the profiler during DI construction)
            return helper.DebugSafeInvoker;
        }

        /// <summary>
        /// Helper safety class for debugging callbacks from the profiler to ensure that environmental context is not being damaged.
        /// </summary>
        public class DebugHelper
        {
            private readonly Action<object> _profilerDelegate;

            public DebugHelper(Action<object> profilerDelegate)
            {
                _profilerDelegate = profilerDelegate;
            }

            /// <summary>
            /// Invokes the underlying delegate in a different thread, subsequently restoring the local thread context after the delegate invocation
            /// so that environmental state can be compared
            /// </summary>
            /// <param name="state">The delegate state argument</param>
            public void DebugSafeInvoker(object state)
            {
                var snapshot = ThreadStaticSnapshotter.SnapshotThreadStaticFields();
                var invocationContext = new InvocationContext()
                {
                    State = state,
                    ThreadStaticSnapshot = snapshot,
                    StackTrace = new StackTrace()
                };

                Invoke(invocationContext);

                // Always restore the invoker thread context
                ThreadStaticSnapshotter.RestoreThreadStaticFields(invocationContext.ThreadStaticSnapshot);

                // Propagate the exception
                if (invocationContext.Exception != null)
                {
                    // Rethrowing here resets the exception's stack trace to this frame; the
                    // captured StackTrace only records where the invocation started.
                    throw invocationContext.Exception;
                }
            }

            private void Invoke(InvocationContext context)
            {
                // The caller blocks until the pool thread signals the handle, so the callback
                // still runs synchronously from the caller's point of view; a callback that never
                // returns blocks the caller forever.
                System.Threading.ThreadPool.QueueUserWorkItem(Invoker, context);
                context.TaskWaitHandle.WaitOne();
            }

            private void Invoker(object input)
            {
                var context = (InvocationContext)input;
                // Copies the caller's thread-static values onto the pool thread first, so the
                // callback sees the same per-thread state it would have seen on the calling
                // thread.
                ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);
                try
                {
                    _profilerDelegate(context.State);
                }
                catch (Exception e)
                {
                    context.Exception = e;
                }
                // Take a snapshot of the current invocation context after execution
                context.ThreadStaticSnapshot = ThreadStaticSnapshotter.SnapshotThreadStaticFields();
                // Signal only after the snapshot and any exception are stored, because the waiting
                // caller reads both as soon as it wakes.
                context.TaskWaitHandle.Set();
            }

            private class InvocationContext
            {
                public Exception Exception { get; set; }
                public StackTrace StackTrace { get; set; }
                public object State { get; set; }
                public ICollection<KeyValuePair<FieldInfo, object>> ThreadStaticSnapshot { get; set; }
                /// <summary>
                /// Starts unsignalled and is waited on only once per invocation, so the auto-reset
                /// behaviour does not matter.
                /// </summary>
                public AutoResetEvent TaskWaitHandle { get; } = new AutoResetEvent(false);
            }

            private static class ThreadStaticSnapshotter
            {
                /// <summary>
                /// Static collection of FieldInfo per thread local static field in this assembly
                /// </summary>
                private static readonly ICollection<FieldInfo> ThreadStaticFields;

                static ThreadStaticSnapshotter()
                {
                    // Built once per AppDomain; only fields marked [ThreadStatic] in this assembly
                    // are covered, so thread-local state in other assemblies or in ThreadLocal<T>
                    // is not carried across threads.
                    ThreadStaticFields =
                        typeof(DebugHelper).Assembly.GetTypes()
                            .SelectMany(type => type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic),
                                (type, field) => new {type, field})
                            .Select(typeAndField => new
                            {
                                typeAndField,
                                threadStaticAttribute = Attribute.GetCustomAttribute(typeAndField.field, typeof(ThreadStaticAttribute))
                            })
                            .Where(candidate => candidate.threadStaticAttribute != null)
                            .Select(candidate => candidate.typeAndField.field)
                            .ToList();
                }

                public static ICollection<KeyValuePair<FieldInfo, object>> SnapshotThreadStaticFields()
                {
                    // GetValue on a thread-static field reads the copy for the current thread, so
                    // this must run on the thread whose state is wanted.
                    return ThreadStaticFields.Select(x => new KeyValuePair<FieldInfo, object>(x, x.GetValue(null))).ToList();
                }

                public static void RestoreThreadStaticFields(ICollection<KeyValuePair<FieldInfo, object>> snapshot)
                {
                    foreach (var kvp in snapshot)
                    {
                        kvp.Key.SetValue(null, kvp.Value);
                    }
                }
            }
        }
    }

    [Serializable]
    public class DelegateHelperException : Exception
    {
        public DelegateHelperException()
        {
        }

        public DelegateHelperException(string message) : base(message)
        {
        }

        public DelegateHelperException(string message, Exception inner) : base(message, inner)
        {
        }

        protected DelegateHelperException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
