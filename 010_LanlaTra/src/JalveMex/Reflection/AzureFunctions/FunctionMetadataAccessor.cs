/*
 * Wraps a runtime Azure Functions function metadata object, reading its Name, EntryPoint and
 * Trigger properties through reflection delegates built once in the constructor. Trigger comes
 * back as a BindingMetadataAccessor, so the nested binding's fields can be read the same way.
 */
using System;
using System.Reflection;
using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection.AzureFunctions
{
    public class FunctionMetadataAccessor : IObjectAccessor
    {
        private readonly Func<string> _namePropertyDelegate;
        private readonly Func<string> _entryPointPropertyDelegate;
        private readonly Func<BindingMetadataAccessor> _triggerPropertyDelegate;
        
        /// <summary>
        /// The EntryPoint delegate is not part of this check, so an accessor can count as fully
        /// bound while EntryPoint still returns null.
        /// </summary>
        public bool IsFullyBound => Instance != null && _namePropertyDelegate != null && _triggerPropertyDelegate != null;
        public object Instance { get; set; }
        public string Name => _namePropertyDelegate?.Invoke();
        public string EntryPoint => _entryPointPropertyDelegate?.Invoke();
        public BindingMetadataAccessor Trigger => _triggerPropertyDelegate?.Invoke();

        public FunctionMetadataAccessor(object instance)
        {
            Instance = instance;

            var builder = Reflect.OnInstance(Instance, "Microsoft.Azure.WebJobs.Script.Description.FunctionMetadata");
            // When binding fails the delegates stay null and every getter yields null.
            if (builder.CanBind)
            {
                _namePropertyDelegate = builder.ForProperty("Name", BindingFlags.Public | BindingFlags.Instance)
                    .BuildGetValueDelegate<string>();
                _entryPointPropertyDelegate = builder.ForProperty("EntryPoint", BindingFlags.Public | BindingFlags.Instance)
                    .BuildGetValueDelegate<string>();
                _triggerPropertyDelegate = builder.ForProperty("Trigger", BindingFlags.Public | BindingFlags.Instance)
                    .BuildGetValueDelegate(o => new BindingMetadataAccessor(o));
            }
        }
    }
}
