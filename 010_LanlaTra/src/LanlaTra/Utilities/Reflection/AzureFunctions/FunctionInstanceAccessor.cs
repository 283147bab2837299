/*
 * Wraps a WebJobs function-instance object and exposes its TriggerDetails, FunctionDescriptor and
 * Invoker properties through getter delegates built by reflection. The constructor binds them
 * once. It does so only when the object is non-null and the reflection helper reports it can bind
 * to the FunctionInstance type; otherwise they stay null and each property reads as null. Every
 * property read calls its delegate again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DalteNo.Extensions;
using DalteNo.Wrappers;

namespace LanlaTra.Utilities.Reflection.AzureFunctions
{
    public class FunctionInstanceAccessor : IFunctionInstanceAccessor
    {
        private readonly Func<IDictionary<string, string>> _triggerDetailsPropertyDelegate;
        private readonly Func<IFunctionDescriptorAccessor> _functionDescriptorPropertyDelegate;
        private readonly Func<IFunctionInvokerAccessor> _invokerPropertyDelegate;

        /// <summary>
        /// True only when an instance is present and all three getters were bound in the
        /// constructor.
        /// </summary>
        public bool IsFullyBound => Instance != null && _triggerDetailsPropertyDelegate != null && _functionDescriptorPropertyDelegate != null && _invokerPropertyDelegate != null;

        public object? Instance { get; set; }

        public IDictionary<string, string>? TriggerDetails => _triggerDetailsPropertyDelegate?.Invoke();

        public IFunctionDescriptorAccessor? FunctionDescriptor => _functionDescriptorPropertyDelegate?.Invoke();

        public IFunctionInvokerAccessor? Invoker => _invokerPropertyDelegate?.Invoke();

        public FunctionInstanceAccessor(object? instance)
        {
            Instance = instance;
            if (instance != null)
            {
                var reflect = Reflect.OnInstance(instance, "Microsoft.Azure.WebJobs.Host.Executors.FunctionInstance");
                if (reflect.CanBind)
                {
                    // The converter copies the trigger details into a new Dictionary, so each read
                    // returns a separate dictionary that callers can change without touching the
                    // source. The descriptor and invoker are likewise wrapped in new accessor
                    // objects on every read.
                    _triggerDetailsPropertyDelegate = reflect.ForProperty("TriggerDetails", BindingFlags.Public | BindingFlags.Instance).BuildGetValueDelegate<Dictionary<string, string>>(o => new Dictionary<string, string>((IDictionary<string, string>)o));
                    _functionDescriptorPropertyDelegate = reflect.ForProperty("FunctionDescriptor", BindingFlags.Public | BindingFlags.Instance).BuildGetValueDelegate<FunctionDescriptorAccessor>(o => new FunctionDescriptorAccessor(o));
                    _invokerPropertyDelegate = reflect.ForProperty("Invoker", BindingFlags.Public | BindingFlags.Instance).BuildGetValueDelegate<FunctionInvokerAccessor>(o => new FunctionInvokerAccessor(o));
                }
            }
        }
    }
}
