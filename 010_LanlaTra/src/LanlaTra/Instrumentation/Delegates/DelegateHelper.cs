/*
 * Binds agent callbacks to public static delegate fields of a container type that is found by name
 * in the core assembly. Each typed CreateAndPopulate method logs the mapping at trace level, adds
 * a debug helper when both the caller and the configuration allow it, and adds an
 * exception-catching wrapper. It then passes the result to CreateAndPopulateInstanceDelegate. That
 * method resolves the container through GetContainerClass, which caches the type after the first
 * successful lookup. It finds the field by name and stores a delegate of the field's own type,
 * built from the callback's target and method.
 */
using System;
using System.Reflection;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Instrumentation.Delegates;
using NLog;

namespace LanlaTra.Instrumentation.Delegates
{
    /// <summary>
    /// Wraps delegate creation and population
    /// </summary>
    public class DelegateHelper : IDelegateHelper
    {
        /// <summary>
        /// Type name read once from configuration; while it is null, GetContainerClass throws on
        /// every call.
        /// </summary>
        private readonly string _instrumentationContainerClassName;
        /// <summary>
        /// When true, callbacks of the wrappable kinds pass through a debug helper unless the
        /// caller passes false for allowDebugWorkaround.
        /// </summary>
        private readonly bool _isDebugDelegateWorkaroundEnabled;
        /// <summary>
        /// Container type filled lazily by GetContainerClass and reused on later calls; it stays
        /// null while lookup fails, so a failed lookup is retried on the next call.
        /// </summary>
        private Type _containerTypeCache;

        /// <summary>
        /// Both settings are read only here, so later configuration changes do not affect this
        /// instance.
        /// </summary>
        public DelegateHelper(IConfiguration config)
        {
            _instrumentationContainerClassName = config.GetStringValue("agent.dotnet.secret.instrumentation_container_class");
            _isDebugDelegateWorkaroundEnabled = config.GetBoolValue("agent.dotnet.secret.debug_delegate_workaround");
        }

        /// <summary>
        /// Returns the container type and looks it up only while the cache is empty.
        /// </summary>
        public Type GetContainerClass()
        {
            if (_containerTypeCache == null)
            {
                if (_instrumentationContainerClassName == null)
                {
                    throw new Exception("Could not find container class in core assembly, the type name is null. This is a critical error that will prevent this application from being analyzed.");
                }
                
                // Type.GetType returns null rather than throwing when the name is not found, so
                // the check below is what reports a missing container. The core assembly is searched
                // first; an assembly-qualified name also finds the container in another loaded assembly.
                _containerTypeCache = typeof(object).Assembly.GetType(_instrumentationContainerClassName) ?? Type.GetType(_instrumentationContainerClassName);
            }

            // The cache is null here only when both lookups above found nothing; the message
            // includes the configured name to show what was searched for.
            if (_containerTypeCache == null)
            {
                throw new Exception("Could not find container class [" + _instrumentationContainerClassName + "] in core assembly. This is a critical error that will prevent this application from being analyzed.");
            }
            
            return _containerTypeCache;
        }

        /// <summary>
        /// Delegate kinds that accept a debug helper follow the same order: log, optional debug
        /// wrap, exception wrap, then bind. The exception wrapper is applied last, so it is
        /// outermost, and exceptions thrown inside the debug helper are also logged and swallowed.
        /// </summary>
        public void CreateAndPopulateSingleObjectDelegate(string delegateName, SingleObjectDelegate callback, bool allowDebugWorkaround = true)
        {
            LogMappingVerbose(delegateName, callback);
            // Both flags must be true; a caller can opt out for one delegate even when the
            // configuration turns the workaround on.
            if (allowDebugWorkaround && _isDebugDelegateWorkaroundEnabled)
            {
                Logging.GlobalLogger.Warn($"Callback {delegateName} will be wrapped in a debug safe delegate. This will harm performance.");
                callback = WrapDebugHelper(callback);
            }
            var toMap = WrapCallbackWithExceptionCatching(delegateName, callback);
            CreateAndPopulateInstanceDelegate(delegateName, toMap);
        }

        /// <summary>
        /// Unlike its siblings, this method returns the exception-catching wrapper so the caller
        /// can invoke the callback directly. That is the wrapper itself, not the delegate stored in
        /// the container field, which is a second delegate built from the wrapper's target and
        /// method.
        /// </summary>
        public DataflowDelegate CreateAndPopulateDataflowDelegate(string delegateName, DataflowDelegate callback, bool allowDebugWorkaround = true)
        {
            LogMappingVerbose(delegateName, callback);
            if (allowDebugWorkaround && _isDebugDelegateWorkaroundEnabled)
            {
                Logging.GlobalLogger.Warn($"Callback {delegateName} will be wrapped in a debug safe delegate. This will harm performance.");
                callback = WrapDebugHelper(callback);
            }
            var toMap = WrapCallbackWithExceptionCatching(delegateName, callback);
            CreateAndPopulateInstanceDelegate(delegateName, toMap);
            return toMap;
        }

        public void CreateAndPopulateDataflowWithReturnDelegate(string delegateName, DataflowWithReturnDelegate callback, bool allowDebugWorkaround = true)
        {
            LogMappingVerbose(delegateName, callback);
            if (allowDebugWorkaround && _isDebugDelegateWorkaroundEnabled)
            {
                Logging.GlobalLogger.Warn($"Callback {delegateName} will be wrapped in a debug safe delegate. This will harm performance.");
                callback = WrapDebugHelper(callback);
            }
            var toMap = WrapCallbackWithExceptionCatching(delegateName, callback);
            CreateAndPopulateInstanceDelegate(delegateName, toMap);
        }

        public void CreateAndPopulateRefStructSliceDataflowDelegate(string delegateName, RefStructSliceDelegate callback, bool allowDebugWorkaround = true)
        {
            LogMappingVerbose(delegateName, callback);
            if (allowDebugWorkaround && _isDebugDelegateWorkaroundEnabled)
            {
                Logging.GlobalLogger.Warn($"Callback {delegateName} will be wrapped in a debug safe delegate. This will harm performance.");
                callback = WrapDebugHelper(callback);
            }
            var toMap = WrapCallbackWithExceptionCatching(delegateName, callback);
            CreateAndPopulateInstanceDelegate(delegateName, toMap);
        }

        public void CreateAndPopulateWrappedDataflowDelegate(string delegateName, WrappedDataflowDelegate callback, bool allowDebugWorkaround = true)
        {
            LogMappingVerbose(delegateName, callback);
            if (allowDebugWorkaround && _isDebugDelegateWorkaroundEnabled)
            {
                Logging.GlobalLogger.Warn($"Callback {delegateName} will be wrapped in a debug safe delegate. This will harm performance.");
                callback = WrapDebugHelper(callback);
            }
            var toMap = WrapCallbackWithExceptionCatching(delegateName, callback);
            CreateAndPopulateInstanceDelegate(delegateName, toMap);
        }

        /// <summary>
        /// Boolean and void callbacks get neither the debug helper nor the exception wrapper, so
        /// any exception they throw reaches whoever invokes the container field.
        /// </summary>
        public void CreateAndPopulateGetBoolDelegate(string delegateName, GetBoolDelegate callback)
        {
            LogMappingVerbose(delegateName, callback);
            CreateAndPopulateInstanceDelegate(delegateName, callback);
        }

        public void CreateAndPopulateVoidDelegate(string delegateName, VoidDelegate callback)
        {
            LogMappingVerbose(delegateName, callback);
            CreateAndPopulateInstanceDelegate(delegateName, callback);
        }

        /// <summary>
        /// Binds a callback to the public static field named delegateName on the container type. It
        /// throws DelegateHelperException when no such field exists, for example on a misspelled
        /// name or a non-public field.
        /// </summary>
        private void CreateAndPopulateInstanceDelegate(string delegateName, Delegate callback)
        {
            var type = GetContainerClass();
            var info = type.GetField(delegateName, BindingFlags.Public | BindingFlags.Static);
            if (info == null)
            {
                throw new DelegateHelperException("Failed to get delegate field '" + delegateName + "' on type '" + type.Name + "'.");
            }

            var fieldToMap = info.FieldType; // the delegate type that we map to needs to match the source type.
            // Passing true for throwOnBindFailure makes a callback whose signature does not match
            // the field's delegate type throw ArgumentException here instead of returning null.
            // Rebuilding the delegate from Target and Method lets a callback of one delegate type
            // be stored in a field of another delegate type with the same signature.
            var toMap = Delegate.CreateDelegate(fieldToMap, callback.Target, callback.Method, true); // these delegates are normally in a different namespace, but are still accessible via the exposed delegate type
            // The instance argument is null because the field is static; the assignment replaces
            // any delegate stored there before.
            info.SetValue(null /*obj*/, toMap);
        }

        /// <summary>
        /// Unlike its siblings, allowDebugWorkaround has no default value here, so every caller
        /// must pass it.
        /// </summary>
        public void CreateAndPopulateSingleObjectWithReturnDelegate(string delegateName, SingleObjectWithReturnDelegate callback, bool allowDebugWorkaround)
        {
            LogMappingVerbose(delegateName, callback);
            if (allowDebugWorkaround && _isDebugDelegateWorkaroundEnabled)
            {
                Logging.GlobalLogger.Warn($"Callback {delegateName} will be wrapped in a debug safe delegate. This will harm performance.");
                callback = WrapDebugHelper(callback);
            }
            var toMap = WrapCallbackWithExceptionCatching(delegateName, callback);
            CreateAndPopulateInstanceDelegate(delegateName, toMap);
        }

        /// <summary>
        /// DeclaringType can be null, for example for a dynamic method, and the concatenation then
        /// yields just a dot and the method name, such as '.Invoke'.
        /// </summary>
        private void LogMappingVerbose(string delegateName, Delegate callback)
        {
            Logging.GlobalLogger.Trace(() =>
            {
                var declaringTypeName = callback.Method.DeclaringType?.FullName;
                var methodName = callback.Method.Name;
                var callbackName = declaringTypeName + "." + methodName;
                return $"Mapping callback delegate '{delegateName}' to '{callbackName}'.";
            });
        }

        /// <summary>
        /// Each WrapDebugHelper overload hands the callback to a matching DebugHelper object and
        /// returns a new delegate of the same type bound to that object's invoker, so the original
        /// callback runs only through that invoker.
        /// </summary>
        private static SingleObjectDelegate WrapDebugHelper(SingleObjectDelegate callback)
        {
            var actionHelper = new DebugHelperActionSingleObject(callback);
            return new SingleObjectDelegate(actionHelper.DebugSafeInvoker);
        }

        private static WrappedDataflowDelegate WrapDebugHelper(WrappedDataflowDelegate callback)
        {
            var dataflowHelper = new DebugHelperWrappedDataflow(callback);
            return new WrappedDataflowDelegate(dataflowHelper.DebugSafeInvokerWithResult);
        }

        private static DataflowDelegate WrapDebugHelper(DataflowDelegate callback)
        {
            var dataflowHelper = new DebugHelperActionDataflow(callback);
            return new DataflowDelegate(dataflowHelper.DebugSafeInvoker);
        }
        
        private static DataflowWithReturnDelegate WrapDebugHelper(DataflowWithReturnDelegate callback)
        {
            var dataflowHelper = new DebugHelperActionDataflowWithReturn(callback);
            return new DataflowWithReturnDelegate(dataflowHelper.DebugSafeInvokerWithResult);
        }

        private static RefStructSliceDelegate WrapDebugHelper(RefStructSliceDelegate callback)
        {
            var dataflowHelper = new DebugHelperActionRefStructSlice(callback);
            return new RefStructSliceDelegate(dataflowHelper.DebugSafeInvoker);
        }

        private static SingleObjectWithReturnDelegate WrapDebugHelper(SingleObjectWithReturnDelegate callback)
        {
            var actionHelper = new DebugHelperActionSingleObjectWithReturn(callback);
            return new SingleObjectWithReturnDelegate(actionHelper.DebugSafeInvokerWithReturn);
        }

        /// <summary>
        /// Each WrapCallbackWithExceptionCatching overload returns a delegate of the same type
        /// whose body calls the callback and logs any exception as a warning tagged with
        /// delegateName. The exception is Product.Protect.AttackBlockedException, which is
        /// rethrown.
        /// </summary>
        private SingleObjectDelegate WrapCallbackWithExceptionCatching(string delegateName, SingleObjectDelegate callback)
        {
            var result = new SingleObjectDelegate(state =>
            {
                try
                {
                    callback(state);
                }
                catch (Product.Protect.AttackBlockedException) // this is always a user intended exception, so let it bubble up
                {
                    // The bare throw keeps the original stack trace.
                    throw;
                }
                catch (Exception ex)
                {
                    // The exception is swallowed, so the instrumented call goes on as if the
                    // callback had finished.
                    var message = $"Unhandled callback exception during {delegateName}.";
                    Logging.GlobalLogger.Warn(ex, message);
                }
            });
            return result;
        }

        /// <summary>
        /// Wrappers of returning kinds yield null after a swallowed exception, so code that calls
        /// these delegates must handle a null result.
        /// </summary>
        private WrappedDataflowDelegate WrapCallbackWithExceptionCatching(string delegateName, WrappedDataflowDelegate callback)
        {
            var result = new WrappedDataflowDelegate((string ruleId, object returnObject, object thisObject, object[] paramArray, object metadata) =>
            {
                try
                {
                    return callback(ruleId, returnObject, thisObject, paramArray, metadata);
                }
                catch (Product.Protect.AttackBlockedException) // this is always a user intended exception, so let it bubble up
                {
                    throw;
                }
                catch (Exception ex)
                {
                    var message = $"Unhandled callback exception during {delegateName}";
                    Logging.GlobalLogger.Warn(ex, message);
                }
                // Reached only after a logged exception; a successful call returns from inside the
                // try.
                return null;
            });
            return result;
        }

        private DataflowDelegate WrapCallbackWithExceptionCatching(string delegateName, DataflowDelegate callback)
        {
            // Arguments are forwarded in the order they arrive, so the wrapper's parameter names
            // do not change which value reaches the callback.
            var result = new DataflowDelegate((string ruleId, object returnObject, object paramArray, object[] thisObject, object metadata) =>
            {
                try
                {
                    callback(ruleId, returnObject, paramArray, thisObject, metadata);
                }
                catch (Product.Protect.AttackBlockedException) // this is always a user intended exception, so let it bubble up
                {
                    throw;
                }
                catch (Exception ex)
                {
                    var message = $"Unhandled callback exception during {delegateName}.";
                    Logging.GlobalLogger.Warn(ex, message);
                }
            });
            return result;
        }

        private DataflowWithReturnDelegate WrapCallbackWithExceptionCatching(string delegateName, DataflowWithReturnDelegate callback)
        {
            var result = new DataflowWithReturnDelegate((string ruleId, object returnObject, object paramArray, object[] thisObject, object metadata) =>
            {
                try
                {
                    return callback(ruleId, returnObject, paramArray, thisObject, metadata);
                }
                catch (Product.Protect.AttackBlockedException) // this is always a user intended exception, so let it bubble up
                {
                    throw;
                }
                catch (Exception ex)
                {
                    var message = $"Unhandled callback exception during {delegateName}.";
                    Logging.GlobalLogger.Warn(ex, message);
                }
                return null;
            });
            return result;
        }

        private RefStructSliceDelegate WrapCallbackWithExceptionCatching(string delegateName, RefStructSliceDelegate callback)
        {
            // The two long values and the slice bounds are forwarded unchanged; this wrapper does
            // not check startIndex or length.
            var result = new RefStructSliceDelegate((string ruleId, long returnIntPin, long thisIntPin, int startIndex, int length) =>
            {
                try
                {
                    callback(ruleId, returnIntPin, thisIntPin, startIndex, length);
                }
                catch (Product.Protect.AttackBlockedException) // this is always a user intended exception, so let it bubble up
                {
                    throw;
                }
                catch (Exception ex)
                {
                    var message = $"Unhandled callback exception during {delegateName}.";
                    Logging.GlobalLogger.Warn(ex, message);
                }
            });
            return result;
        }

        private SingleObjectWithReturnDelegate WrapCallbackWithExceptionCatching(string delegateName, SingleObjectWithReturnDelegate callback)
        {
            var result = new SingleObjectWithReturnDelegate(state =>
            {
                try
                {
                    return callback(state);
                }
                catch (Product.Protect.AttackBlockedException) // this is always a user intended exception, so let it bubble up
                {
                    throw;
                }
                catch (Exception ex)
                {
                    var message = $"Unhandled callback exception during {delegateName}.";
                    Logging.GlobalLogger.Warn(ex, message);
                }
                // Null after a logged failure, the same as the other returning wrappers.
                return null;
            });
            return result;
        }
    }

    /// <summary>
    /// Marked serializable and given the protected serialization constructor below so the exception
    /// can be serialized and rebuilt with its message.
    /// </summary>
    [Serializable]
    public class DelegateHelperException : Exception
    {
        public DelegateHelperException()
        {
        }

        public DelegateHelperException(string message)
            : base(message)
        {
        }

        public DelegateHelperException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Used during deserialization; it restores only base state, since the class adds no
        /// fields.
        /// </summary>
        protected DelegateHelperException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
