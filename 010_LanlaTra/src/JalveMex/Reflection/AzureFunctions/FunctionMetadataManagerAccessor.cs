/*
 * Reads the private _functionMetadataArray field of a runtime FunctionMetadataManager through a
 * reflection delegate and hands the value back wrapped in an ImmutableArrayAccessor.
 */
using System;
using System.Reflection;
using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection.AzureFunctions
{
    public class FunctionMetadataManagerAccessor : IObjectAccessor
    {
        private readonly Func<ImmutableArrayAccessor> _functionMetadataArrayFieldDelegate;
        
        public bool IsFullyBound => Instance != null && _functionMetadataArrayFieldDelegate != null;
        public object Instance { get; set; }
        public ImmutableArrayAccessor FunctionMetadataArray => _functionMetadataArrayFieldDelegate?.Invoke();

        public FunctionMetadataManagerAccessor(object instance)
        {
            Instance = instance;

            // A null instance returns before any reflection, leaving the delegate null so
            // IsFullyBound is false and FunctionMetadataArray returns null.
            if (instance == null) return;
            var builder = Reflect.OnInstance(instance, "Microsoft.Azure.WebJobs.Script.FunctionMetadataManager");
            if (builder.CanBind)
            {
                _functionMetadataArrayFieldDelegate = builder.ForField("_functionMetadataArray", BindingFlags.NonPublic | BindingFlags.Instance)
                    .BuildGetValueDelegate(o => new ImmutableArrayAccessor(o));
            }
        }
    }
}
