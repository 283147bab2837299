using System;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Protect;

namespace LanlaTra.Sensors.Utilities {
    /// <summary>
    /// Binds agent callbacks to public static delegate fields on a container type in the core
    /// library, so instrumented code can call back into the agent.
    /// </summary>
    public class DelegateHelper : IDelegateHelper {
        private readonly string _instrumentationContainerClassName;
        private readonly bool _isDebugDelegateWorkaroundEnabled;
        private Type _containerType;

        /// <summary>
        /// Both settings are read once here; changing them later has no effect on this instance.
        /// </summary>
        public DelegateHelper(DalteNo.Configurations.IConfiguration config) {
            _instrumentationContainerClassName =
                config.GetStringValue("agent.dotnet.secret.instrumentation_container_class");
            _isDebugDelegateWorkaroundEnabled = config.GetBoolValue("agent.dotnet.secret.debug_delegate_workaround");
        }

        public Type GetContainerClass() {
            // The lookup is cached after the first success. There is no lock, so concurrent first
            // calls may each resolve the type, which gives the same result.
            if (_containerType == null) {
                // The type is looked up only in the assembly that defines System.Object, so a
                // container class placed in any other assembly is never found.
                _containerType = typeof(object).Assembly.GetType(_instrumentationContainerClassName);
                if (_containerType == null)
                    throw new Exception("Could not find container class [" + _instrumentationContainerClassName
                                        + "] in core assembly. This is a critical error that will prevent this application from being analyzed.");
            }

            return _containerType;
        }

        /// <summary>
        /// Wrap a SingleObject action with debug helper if enabled and map it to the specified delegate.
        /// This will throw an exception if the target delegate is not found. It will catch any exceptions that the action throws but not rethrow them.
        /// </summary>
        public void CreateAndPopulateSingleObjectDelegate(string delegateName, SingleObjectDelegate callback, bool allowDebugWorkaround = true) {
            LogMappingVerbose(delegateName, callback);
            // Debug wrapping happens before exception wrapping, so the catch-and-log layer is
            // outermost and also covers the debug wrapper.
            if (allowDebugWorkaround && _isDebugDelegateWorkaroundEnabled) {
                Logging.GlobalLogger.Warn("Callback " + delegateName + " will be wrapped in a debug safe delegate. This will harm performance.");
                callback = WrapDebugHelper(callback);
            }

            // Exceptions are logged and swallowed, except AttackBlockedException, which must reach
            // the instrumented caller to stop the request.
            var wrappedCallback = WrapCallbackWithExceptionCatching(delegateName, callback);
            CreateAndPopulateInstanceDelegate(delegateName, wrappedCallback);
        }

        /// <summary>
        /// Wrap a dataflow action with debug helper if enabled and map it to the specified delegate.
        /// This will throw an exception if the target delegate is not found. It will catch any exceptions that the action throws but not rethrow them.
        /// </summary>
        public DataFlowDelegate CreateAndPopulateDataFlowDelegate(string delegateName, DataFlowDelegate callback, bool allowDebugWorkaround = true) {
            LogMappingVerbose(delegateName, callback);
            if (allowDebugWorkaround && _isDebugDelegateWorkaroundEnabled) {
                Logging.GlobalLogger.Warn("Callback " + delegateName + " will be wrapped in a debug safe delegate. This will harm performance.");
                callback = WrapDebugHelper(callback);
            }

            var wrappedCallback = WrapCallbackWithExceptionCatching(delegateName, callback);
            CreateAndPopulateInstanceDelegate(delegateName, wrappedCallback);
            // The returned delegate is the exception-catching wrapper, not the original callback.
            return wrappedCallback;
        }

        /// <summary>
        /// Wrap a widened dataflow action with debug helper if enabled and map it to the specified delegate.
        /// This will throw an exception if the target delegate is not found. It will catch any exceptions that the action throws but not rethrow them.
        /// </summary>
        public void CreateAndPopulateRefStructSliceDataFlowDelegate(string delegateName, RefStructSliceDelegate callback, bool allowDebugWorkaround = true) {
            LogMappingVerbose(delegateName, callback);
            if (allowDebugWorkaround && _isDebugDelegateWorkaroundEnabled) {
                Logging.GlobalLogger.Warn("Callback " + delegateName + " will be wrapped in a debug safe delegate. This will harm performance.");
                callback = WrapDebugHelper(callback);
            }

            var wrappedCallback = WrapCallbackWithExceptionCatching(delegateName, callback);
            CreateAndPopulateInstanceDelegate(delegateName, wrappedCallback);   
        }

        /// <summary>
        /// Wrap a dataflow action that sets a custom result with debug helper if enabled and map it to the specified delegate.
        /// This will throw an exception if the target delegate is not found. It will catch any exceptions that the action throws but not rethrow them.
        /// </summary>
        public void CreateAndPopulateWrappedDataFlowDelegate(string delegateName, WrappedDataFlowDelegate callback, bool allowDebugWorkaround = true) {
            LogMappingVerbose(delegateName, callback);
            if (allowDebugWorkaround && _isDebugDelegateWorkaroundEnabled) {
                Logging.GlobalLogger.Warn("Callback " + delegateName + " will be wrapped in a debug safe delegate. This will harm performance.");
                callback = WrapDebugHelper(callback);
            }

            var wrappedCallback = WrapCallbackWithExceptionCatching(delegateName, callback);
            CreateAndPopulateInstanceDelegate(delegateName, wrappedCallback);
        }

        /// <summary>
        /// Map the specified delegate to the callback's delegate. 
        /// This will throw an exception if the target delegate is not found. 
        /// The callback will not be wrapped with debug helper or exception catching.
        /// </summary>
        public void CreateAndPopulateGetBoolDelegate(string delegateName, GetBoolDelegate callback) {
            LogMappingVerbose(delegateName, callback);
            CreateAndPopulateInstanceDelegate(delegateName, callback);
        }
        
        /// <summary>
        /// Map the specified delegate to the callback's delegate. 
        /// This will throw an exception if the target delegate is not found. 
        /// The callback will not be wrapped with debug helper or exception catching.
        /// </summary>
        public void CreateAndPopulateVoidDelegate(string delegateName, VoidDelegate callback) {
            LogMappingVerbose(delegateName, callback);
            CreateAndPopulateInstanceDelegate(delegateName, callback);
        }

        /// <summary>
        /// Map the sepcified delegate to the instance delegate.
        /// </summary>
        private void CreateAndPopulateInstanceDelegate(string delegateName, Delegate callback) {
            var containerClass = GetContainerClass();

            // Only public static fields match; an instance or non-public field with this name
            // still causes the exception below.
            var delegateField =
                containerClass.GetField(delegateName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);

            if (delegateField == null)
                throw new DelegateHelperException("Failed to get delegate field '" + delegateName + "' on type '" + containerClass.Name + "'.");

            // The delegate is rebuilt from the callback's target and method so its type matches
            // the field's type exactly. This throws if the signatures are incompatible.
            var targetDelegate = Delegate.CreateDelegate(delegateField.FieldType, callback.Target, callback.Method);
            // A null target is passed because the field is static. A later call for the same name
            // overwrites the earlier binding.
            delegateField.SetValue(null, targetDelegate);
        }

        private void LogMappingVerbose(string delegateName, Delegate callback) {
            // The message is built inside a lambda so the reflection and string work only run when
            // Trace logging is enabled.
            Logging.GlobalLogger.Trace(()=>{
                // For a method with no declaring type the name starts with a bare ".", for example
                // ".Invoke".
                var methodName = (callback.Method.DeclaringType == null
                        ? null
                        : callback.Method.DeclaringType.FullName) + "." + callback.Method.Name;
                        
                return $"Mapping callback delegate '{delegateName}' to '{methodName}'.";});
        }
        
        private static SingleObjectDelegate WrapDebugHelper(SingleObjectDelegate callback) {
            // Each wrapper holds its own helper instance that keeps the original callback.
            return new SingleObjectDelegate(new DebugHelperActionSingleObject(callback).DebugSafeInvoker);
        }

        private static WrappedDataFlowDelegate WrapDebugHelper(
            WrappedDataFlowDelegate callback) {
            return new WrappedDataFlowDelegate(new DebugHelperWrappedDataFlow(callback).DebugSafeInvokerWithResult);
        }

        private static DataFlowDelegate WrapDebugHelper(DataFlowDelegate callback) {
            return new DataFlowDelegate(new DebugHelperActionDataFlow(callback).DebugSafeInvoker);
        }

        private static RefStructSliceDelegate WrapDebugHelper(RefStructSliceDelegate callback) {
            return new RefStructSliceDelegate(new DebugHelperActionRefStructSlice(callback).DebugSafeInvoker);
        }

        /// <summary>
        /// Wraps a single object delegate in a new wrapper. The wrapper will catch and log any exceptions except
        /// AttackBlockedException, which is rethrown.
        /// </summary>
        private SingleObjectDelegate WrapCallbackWithExceptionCatching(string delegateName, SingleObjectDelegate callback) {
            return new SingleObjectDelegate(state => {
                try {
                    callback(state);
                }
                catch (AttackBlockedException) {
                    throw;
                }
                catch (Exception e) {
                    var message = "Unhandled callback exception during " + delegateName + ".";
                    Logging.GlobalLogger.Warn(e, message);
                }
            });
        }

        private WrappedDataFlowDelegate WrapCallbackWithExceptionCatching(string delegateName, WrappedDataFlowDelegate callback) {
            return new WrappedDataFlowDelegate((ruleId, returnObject, thisObject, paramArray, metadata) => {
                try {
                    return callback(ruleId, returnObject, thisObject, paramArray, metadata);
                }
                catch (AttackBlockedException) {
                    throw;
                }
                catch (Exception e) {
                    var message = "Unhandled callback exception during " + delegateName;
                    Logging.GlobalLogger.Warn(e, message);
                }
                // After a swallowed exception the instrumented call receives null as its custom
                // result.
                return null;
            });
        }

        private DataFlowDelegate WrapCallbackWithExceptionCatching(string delegateName, DataFlowDelegate callback) {
            return new DataFlowDelegate((ruleId, returnObject, paramArray, thisObject, metadata) => {
                try {
                    callback(ruleId, returnObject, paramArray, thisObject, metadata);
                }
                catch (AttackBlockedException) {
                    throw;
                }
                catch (Exception e) {
                    var message = "Unhandled callback exception during " + delegateName + ".";
                    Logging.GlobalLogger.Warn(e, message);
                }
            });
        }

        private RefStructSliceDelegate WrapCallbackWithExceptionCatching(string delegateName,
            RefStructSliceDelegate callback) {
            return new RefStructSliceDelegate((ruleId, returnIntPin, thisIntPin, startIndex, length) => {
                try {
                    callback(ruleId, returnIntPin, thisIntPin, startIndex, length);
                }
                catch (AttackBlockedException) {
                    throw;
                }
                catch (Exception e) {
                    var message = "Unhandled callback exception during " + delegateName + ".";
                    Logging.GlobalLogger.Warn(e, message);
                }
            });
        }
    }
}
