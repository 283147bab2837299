/*
 * Binds managed callbacks into public static delegate fields of a container class that is looked
 * up by a configured name in the core library, the assembly that defines System.Object. Each
 * Create method funnels into one private routine that finds the field by name, rebinds the
 * callback to the field's own delegate type and stores it. Object callbacks may instead be
 * wrapped, when configuration enables it, in a DebugHelper. That wrapper runs the callback on a
 * thread-pool task and copies every thread-static field of this assembly across threads before and
 * after the call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;

using CallbackAction = System.Action<object>;
using FlagAction = System.Func<bool>;
using BoolAction = System.Action<bool>;

namespace LanlaTra.Sensors.Utilities
{
    public class DelegateHelper : IDelegateHelper
    {
        private readonly IConfiguration config;
        
        public DelegateHelper(IConfiguration config)
        {
            this.config = config;
        }

        public Type GetContainerClass()
        {
            // The configured value must be a namespace-qualified type name in the core assembly,
            // since Assembly.GetType returns null rather than throwing when the name is not found.
            var containerClass = config.GetStringValue("agent.dotnet.secret.instrumentation_container_class");
            var clazz = typeof(object).Assembly.GetType(containerClass);

            if (clazz == null)
            {
                throw new Exception($"Could not find container class [{containerClass}] in core assembly. This is a critical error that will prevent this application from being analyzed.");
            }

            return clazz;
        }

        public void CreateAndPopulateInstanceObjectDelegate(string delegateName, CallbackAction callback, bool allowDebugWorkaround = true)
        {
            // Only object callbacks can be wrapped, and the caller can opt out per delegate; bool
            // and flag callbacks are always bound directly.
            if (allowDebugWorkaround && config.GetBoolValue("agent.dotnet.secret.debug_delegate_workaround"))
            {
                Logging.LogWarning($"Callback {delegateName} will be wrapped in a debug safe delegate. This will harm performance.");

                callback = WrapCallback(callback);
            }

            CreateAndPopulateInstanceDelegate(delegateName, callback);
        }

        public void CreateAndPopulateInstanceBoolDelegate(string delegateName, BoolAction callback)
        {
            CreateAndPopulateInstanceDelegate(delegateName, callback);
        }

        public void CreateAndPopulateInstanceFlagDelegate(string delegateName, FlagAction callback)
        {
            CreateAndPopulateInstanceDelegate(delegateName, callback);
        }

        private void CreateAndPopulateInstanceDelegate(string delegateName, Delegate callback)
        {
            var delegateType = delegateName;

            var containerClass = GetContainerClass();

            // Used only for the log line; a method with no declaring type yields a name that
            // starts with ".".
            var methodFullName = callback.Method.DeclaringType?.FullName + "." + callback.Method.Name;

            Logging.LogVerbose(()=>$"Mapping callback delegate [{delegateType}] to [{methodFullName}] in container [{containerClass.FullName}]");

            // Only public static fields match, so an instance or non-public field with the same
            // name also ends in DelegateHelperException.
            var field = containerClass.GetField(delegateType, BindingFlags.Static | BindingFlags.Public);

            if (field == null)
            {
                throw new DelegateHelperException($"Failed to get delegate field '{delegateType}' on type '{containerClass.Name}'.");
            }

            // Rebinding from the callback's target and method is needed because a
            // System.Action<object> instance cannot be stored in a field of a different delegate
            // type, even one with the same signature. An incompatible signature makes
            // CreateDelegate throw. Target is null for static methods.
            var bindableDelegate = Delegate.CreateDelegate(field.FieldType, callback.Target, callback.Method);

            // A null instance is passed because the field is static; any delegate already in the
            // field is replaced.
            field.SetValue(null, bindableDelegate);
        }

        private static CallbackAction WrapCallback(CallbackAction callback)
        {
            var debugHelper = new DebugHelper(callback);
            // The returned delegate points at the instance method, so the wrapper and the original
            // callback it holds stay alive as long as the field does.
            return debugHelper.DebugSafeInvoker;
        }

        public class DebugHelper
        {
            class Context
            {
                public StackTrace StackTrace { get; set; }

                public object State { get; set; }

                public ICollection<KeyValuePair<FieldInfo, object>> SensorStates { get; set; }
            }

            readonly CallbackAction profilerDelegate;

            public DebugHelper(CallbackAction profilerDelegate)
            {
                this.profilerDelegate = profilerDelegate;
            }

            public void DebugSafeInvoker(object state)
            {
                // Snapshot of the calling thread's thread-static values, which the worker thread
                // cannot see on its own.
                var savedOff = SensorState.Save();

                var ctx = new Context {State = state, SensorStates = savedOff, StackTrace = new StackTrace()};

                try
                {
                    // Blocks the caller until the task finishes; GetAwaiter().GetResult() rethrows
                    // the callback's own exception rather than an AggregateException.
                    InvokeOnSTAThread(ctx);
                }
                finally
                {
                    // Copies the worker's final values back onto the caller's thread. If the
                    // callback threw, ctx.SensorStates still holds the original snapshot, so the
                    // caller gets back its pre-call values.
                    SensorState.Restore(ctx.SensorStates);
                }
            }

            private void InvokeOnSTAThread(Context context)
            {
                Task.Run(() => Invoke(context)).GetAwaiter().GetResult();
            }

            private void Invoke(Context context)
            {
                var savedOff = context.SensorStates;

                // The pool thread may carry values left by earlier work, so the caller's values
                // are applied before the callback runs.
                SensorState.Restore(savedOff);

                profilerDelegate(context.State);

                // Taken after the callback so its changes can flow back to the caller; this step
                // is skipped when the callback throws.
                context.SensorStates = SensorState.Save();
            }

            /// <summary>
            /// The field list is built once, when the class is first used, by scanning every type
            /// in this assembly for static fields that carry ThreadStaticAttribute.
            /// </summary>
            static class SensorState
            {
                /// <summary>
                /// <para>
                ///     ThreadStaticAttribute sensor state fields are thread local.
                /// </para>
                /// </summary>
                static readonly ICollection<FieldInfo> SensorStateFields = typeof(DebugHelper).Assembly.GetTypes()
                    .SelectMany(f => f.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static))
                    .Select(f => new {Field = f, Attribute = Attribute.GetCustomAttribute(f, typeof(ThreadStaticAttribute)) as ThreadStaticAttribute})
                    .Where(f => f.Attribute != null)
                    .Select(f => f.Field)
                    .ToList();

                public static ICollection<KeyValuePair<FieldInfo, Object>> Save()
                {
                    // ToList fixes the values at the time of the call; a lazy query would read
                    // them later, on whatever thread enumerated it.
                    var savedOff = SensorStateFields.Select(f => new KeyValuePair<FieldInfo, object>(f, f.GetValue(null))).ToList();

                    return savedOff;
                }

                public static void Restore(ICollection<KeyValuePair<FieldInfo, object>> states)
                {
                    foreach (var pair in states)
                    {
                        // A null instance is passed because every listed field is static; each
                        // write lands in the current thread's copy.
                        pair.Key.SetValue(null, pair.Value);
                    }
                }
            }
        }
    }
}
