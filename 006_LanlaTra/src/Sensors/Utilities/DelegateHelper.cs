/*
 * Installs managed callbacks into public static delegate fields of a container type, found by a
 * configured name in the core library assembly. Each callback's method and target are rebound into
 * the field's own delegate type and written with reflection, and AgentContext.SetAppDomainReady
 * reuses GetContainerClass to reach a flag on the same type. For object callbacks, a configuration
 * switch can route each call through DebugHelper, which runs the callback on a thread-pool thread
 * while carrying this assembly's thread-static values there and back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;

namespace LanlaTra.Sensors.Utilities
{
    public class DelegateHelper : IDelegateHelper
    {
        private readonly IConfiguration _config;

        // ReSharper disable once SuggestBaseTypeForParameter
        public DelegateHelper(IConfiguration config)
        {
            _config = config;
        }

        public Type GetContainerClass()
        {
            var containerClassName = _config.GetStringValue("agent.dotnet.secret.instrumentation_container_class");

            // The name must be a full type name inside the assembly that defines object;
            // Assembly.GetType returns null when it is absent, which becomes an exception here
            // that AgentContext.SetAppDomainReady catches and turns into false.
            var containerClass = typeof(object).Assembly.GetType(containerClassName);

            if (containerClass == null)
            {
                throw new Exception($"Could not find container class [{containerClassName}] in core assembly. This is a critical error that will prevent this application from being analyzed.");
            }

            return containerClass;
        }

        /// <summary>
        ///     Creates the delegate callback, points it at the anonymous function, and populates it onto our static class
        /// </summary>
        public void CreateAndPopulateInstanceObjectDelegate(string delegateName, Action<object> callback, bool allowDebugWorkaround = true)
        {
            // Only object callbacks can be wrapped, and only when both the argument and the
            // configuration switch allow it; bool and flag callbacks are always installed
            // unwrapped.
            if (
                allowDebugWorkaround 
                && _config.GetBoolValue("agent.dotnet.secret.debug_delegate_workaround"))
            {
                Logging.LogWarning($"Callback {delegateName} will be wrapped in a debug safe delegate. This will harm performance.");
                callback = WrapDebugHelper(callback);
            }

            CreateAndPopulateInstanceDelegate(delegateName, callback);
        }

        /// <summary>
        ///     Creates the delegate callback, points it at the anonymous function, and populates it onto our static class
        /// </summary>
        public void CreateAndPopulateInstanceBoolDelegate(string delegateName, Action<bool> callback)
        {
            CreateAndPopulateInstanceDelegate(delegateName, callback);
        }

        /// <summary>
        ///     Creates the delegate callback, points it at the anonymous function, and populates it onto our static class
        /// </summary>
        public void CreateAndPopulateInstanceFlagDelegate(string delegateName, Func<bool> callback)
        {
            CreateAndPopulateInstanceDelegate(delegateName, callback);
        }

        private void CreateAndPopulateInstanceDelegate(string delegateName, Delegate callback)
        {
            var containerType = GetContainerClass();
            // Used only in the verbose log line below.
            var callbackName = $"{callback.Method.DeclaringType?.FullName}.{callback.Method.Name}";

            Logging.LogVerbose(() => $"Mapping callback delegate [{delegateName}] to [{callbackName}] in container [{containerType.FullName}]");

            var field =
                containerType.GetField(delegateName,
                    BindingFlags.Public | BindingFlags.Static);

            // A missing field throws DelegateHelperException rather than being skipped.
            if (field == null)
            {
                throw new DelegateHelperException($"Failed to get delegate field '{delegateName}' on type '{containerType.Name}'.");
            }

            // The callback's method and target are rebound below into a new delegate of the
            // field's own type, because an Action or Func instance cannot be assigned to a field
            // of another delegate type; CreateDelegate throws ArgumentException if the signatures
            // differ.
            var target = callback.Target;

            //NOTE: target is null if creating delegate from a static method.
            // Any non-static methods require an object to call the method on.
            // For the majority of delegates to the profiler, they should be static and our delegate will contain a method pointer with no target.

            var cb = Delegate.CreateDelegate(field.FieldType, target, callback.Method);

            // Null instance because the field is static; a later call with the same name replaces
            // the earlier delegate.
            field.SetValue(null, cb);
        }

        /// <summary>
        /// The returned delegate is bound to a DebugHelper instance, so its Target is non-null and
        /// the rebinding above produces an instance-bound delegate.
        /// </summary>
        private static Action<object> WrapDebugHelper(Action<object> callback)
        {
            var helper = new DebugHelper(callback);
            return helper.DebugSafeInvoker;
        }

        public class DebugHelper
        {
            private readonly Action<object> _profilerDelegate;

            public DebugHelper(Action<object> profilerDelegate)
            {
                _profilerDelegate = profilerDelegate;
            }

            /// <summary>
            /// Trace: caller thread A snapshots its thread-static values, pool thread B restores
            /// them, runs the callback and snapshots again into the context, and back on A the
            /// finally writes B's final values, so the callback's changes appear as if made on A.
            /// If the callback throws, the second snapshot is skipped and A gets its original
            /// values back.
            /// </summary>
            public void DebugSafeInvoker(object state)
            {
                var threadStaticFields = ThreadStaticSnapshotter.SnapshotThreadStaticFields();

                var context = new InvocationContext
                {
                    State = state,
                    ThreadStaticSnapshot = threadStaticFields,
                    StackTrace = new StackTrace()
                };

                try
                {
                    Invoke(context);
                }
                finally
                {
                    ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);
                }
            }

            private void Invoke(InvocationContext context)
            {
                // ReSharper disable once UnusedVariable
                var task = Task.Run(() => Invoker(context));

                // GetResult blocks the calling thread until the task ends and rethrows the
                // callback's own exception, not wrapped in AggregateException.
                task.GetAwaiter().GetResult();
            }

            private void Invoker(InvocationContext context)
            {
                // Runs on the pool thread, so these writes set that thread's copies, not the
                // caller's.
                ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);

                _profilerDelegate(context.State);

                context.ThreadStaticSnapshot = ThreadStaticSnapshotter.SnapshotThreadStaticFields();
            }

            private class InvocationContext
            {
                public StackTrace StackTrace { get; set; }
                public object State { get; set; }
                public ICollection<KeyValuePair<FieldInfo, object>> ThreadStaticSnapshot { get; set; }
            }

            private static class ThreadStaticSnapshotter
            {
                /// <summary>
                /// Computed once, on first use of the snapshotter: every static field, public or
                /// not, marked ThreadStatic on any type in this assembly, nested types included.
                /// </summary>
                private static readonly ICollection<FieldInfo> ThreadStaticFields =
                    typeof(DebugHelper).Assembly.GetTypes()
                        .SelectMany(type =>
                            type.GetFields(BindingFlags.Public | BindingFlags.Static |
                                           BindingFlags.NonPublic), (type, field) => new { type, field })
                        .Select(a => new { a, threadStaticAttribute = Attribute.GetCustomAttribute(a.field, typeof(ThreadStaticAttribute)) })
                        .Where(a => a.threadStaticAttribute != null)
                        .Select(a => a.a.field)
                        .ToList();

                public static ICollection<KeyValuePair<FieldInfo, object>> SnapshotThreadStaticFields()
                {
                    // Reads each field's value for the current thread only.
                    return ThreadStaticFields
                        .Select(x => new KeyValuePair<FieldInfo, object>(x, x.GetValue(null)))
                        .ToList();
                }

                public static void RestoreThreadStaticFields(ICollection<KeyValuePair<FieldInfo, object>> snapshot)
                {
                    foreach (var field in snapshot)
                    {
                        field.Key.SetValue(null, field.Value);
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

        protected DelegateHelperException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}
