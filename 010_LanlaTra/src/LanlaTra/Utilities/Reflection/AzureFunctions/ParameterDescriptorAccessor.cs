/*
 * Exposes the Type and Name string properties of a WebJobs ParameterDescriptor through getters
 * built by reflection, leaving both null when the object is null or cannot be bound to that type.
 */
using System;
using System.Reflection;

namespace LanlaTra.Utilities.Reflection.AzureFunctions
{
    public class ParameterDescriptorAccessor : IParameterDescriptorAccessor
    {
        private Func<string>? _typePropertyDelegate;
        private Func<string>? _namePropertyDelegate;

        public bool IsFullyBound => Instance != null && _typePropertyDelegate != null && _namePropertyDelegate != null;

        public object? Instance { get; set; }

        public string? Type => _typePropertyDelegate?.Invoke();

        public string? Name => _namePropertyDelegate?.Invoke();

        public ParameterDescriptorAccessor(object? instance)
        {
            Instance = instance;
            BindDelegates("Microsoft.Azure.WebJobs.Host.Protocols.ParameterDescriptor");
        }

        /// <summary>
        /// Protected, and writing to non-readonly fields, so a derived class can retry binding
        /// against another type name. A successful call replaces both getters; an unsuccessful one
        /// leaves any earlier getters as they were.
        /// </summary>
        protected void BindDelegates(string assertType)
        {
            var instance = Instance;
            if (instance != null)
            {
                var reflect = Reflect.OnInstance(instance, assertType);
                if (reflect.CanBind)
                {
                    _typePropertyDelegate = reflect.ForProperty("Type", BindingFlags.Public | BindingFlags.Instance).BuildGetValueDelegate<string>();
                    _namePropertyDelegate = reflect.ForProperty("Name", BindingFlags.Public | BindingFlags.Instance).BuildGetValueDelegate<string>();
                }
            }
        }
    }
}
