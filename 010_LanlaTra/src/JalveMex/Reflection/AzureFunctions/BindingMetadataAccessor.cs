/*
 * Wraps a runtime Azure Functions binding metadata object so its Name, Type, Connection and Raw
 * properties can be read through reflection delegates without a compile-time reference to that
 * type. The constructor builds the delegates once, and each property getter then calls its
 * delegate to read the value from the wrapped instance. Raw comes back wrapped in a
 * JObjectAccessor so its keys can be looked up the same way.
 */
using System;
using System.Reflection;
using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection.AzureFunctions
{
    public class BindingMetadataAccessor : IObjectAccessor
    {
        public readonly Func<string> _namePropertyDelegate;
        public readonly Func<string> _connectionPropertyDelegate;
        public readonly Func<string> _typePropertyDelegate;
        public readonly Func<JObjectAccessor> _rawPropertyDelegate;

        /// <summary>
        /// True only when the instance is set and all four delegates were built, which tells a null
        /// from a getter apart from an unbound accessor.
        /// </summary>
        public bool IsFullyBound => Instance != null && _namePropertyDelegate != null && _connectionPropertyDelegate != null && _typePropertyDelegate != null && _rawPropertyDelegate != null;
        public object Instance { get; set; }
        public string Name => _namePropertyDelegate?.Invoke();
        public string Connection => _connectionPropertyDelegate?.Invoke();
        public string Type => _typePropertyDelegate?.Invoke();
        public JObjectAccessor Raw => _rawPropertyDelegate?.Invoke();

        public BindingMetadataAccessor(object instance)
        {
            Instance = instance;

            var builder = Reflect.OnInstance(Instance, "Microsoft.Azure.WebJobs.Script.Description.BindingMetadata");
            // If binding fails, every delegate stays null and each getter returns null instead of
            // throwing.
            if (builder.CanBind)
            {
                _namePropertyDelegate = builder.ForProperty("Name", BindingFlags.Public | BindingFlags.Instance)
                    .BuildGetValueDelegate<string>();
                _typePropertyDelegate = builder.ForProperty("Type", BindingFlags.Public | BindingFlags.Instance)
                    .BuildGetValueDelegate<string>();
                _connectionPropertyDelegate = builder.ForProperty("Connection", BindingFlags.Public | BindingFlags.Instance)
                    .BuildGetValueDelegate<string>();

                _rawPropertyDelegate = builder.ForProperty("Raw", BindingFlags.Public | BindingFlags.Instance)
                    .BuildGetValueDelegate(o => new JObjectAccessor(o));
            }
        }
    }
}
