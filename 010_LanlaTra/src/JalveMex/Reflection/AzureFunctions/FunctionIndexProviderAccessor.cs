using System;
using System.Reflection;
using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection.AzureFunctions
{
    /// <summary>
    /// This accessor class gives us much easier programmatic access to the
    /// internal Azure Functions library implementations related to the function index provider.
    /// </summary>
    public class FunctionIndexProviderAccessor : IFunctionIndexProviderAccessor
    {
        /// <summary>
        /// Reads the private _index field; null when the instance does not bind to
        /// IFunctionIndexProvider.
        /// </summary>
        public readonly Func<IFunctionIndexAccessor> _indexFieldDelegate;

        /// <summary>
        /// Returns true if the instance is set (e.g. not null), and all necessary Delegates to work with the instance are not null.
        /// </summary>
        public bool IsFullyBound => Instance != null && _indexFieldDelegate != null;

        /// <summary>
        /// Allows getting or setting the instance we are obtaining fields/fieldaccessors/etc from.
        /// </summary>
        public object Instance { get; set; }

        /// <summary>
        /// FunctionIndexProvider object has a field named _index, we want to read it.
        /// </summary>
        public IFunctionIndexAccessor Index => _indexFieldDelegate?.Invoke();

        /// <summary>
        /// This constructor needs to be passed the instance of the object.
        /// </summary>
        /// <param name="instance">run-time instance of the FunctionIndexProvider</param>
        public FunctionIndexProviderAccessor(object instance)
        {
            Instance = instance;

            ReflectBuilder builder = Reflect.OnInstance(Instance, "Microsoft.Azure.WebJobs.Host.Indexers.IFunctionIndexProvider");
            if (builder.CanBind)
            {
                // The field is non-public, so this depends on its name staying _index in the host;
                // the value is wrapped in a new FunctionIndexAccessor on every read.
                _indexFieldDelegate = builder.ForField("_index", BindingFlags.NonPublic | BindingFlags.Instance)
                    .BuildGetValueDelegate(o => new FunctionIndexAccessor(o));
            }
        }
    }
}
