using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DalteNo.Logs;
using DalteNo.Wrappers;
using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection.AzureFunctions
{
    /// <summary>
    /// This accessor class gives us much easier programmatic access to the
    /// internal Azure Functions library implementations related to the function index.
    ///
    /// This instantiated object allows calling the internal ReadAllMethods method.
    /// </summary>
    public class FunctionIndexAccessor : IFunctionIndexAccessor
    {
        /// <summary>
        /// Null when the instance does not bind to IFunctionIndex; ReadAllMethods then returns
        /// null.
        /// </summary>
        public readonly Func<IEnumerable<IMethodInfoWrap>> _readAllMethodsFieldDelegate;

        /// <summary>
        /// Returns true if the instance is set (e.g. not null), and all necessary Delegates to work with the instance are not null.
        /// </summary>
        public bool IsFullyBound => Instance != null && _readAllMethodsFieldDelegate != null;

        /// <summary>
        /// Allows getting or setting the instance we are obtaining fields/fieldaccessors/etc from.
        /// </summary>
        public object Instance { get; set; }

        /// <summary>
        /// Null means either no binding or a result that did not pass the type checks below;
        /// callers cannot tell these apart.
        /// </summary>
        public IEnumerable<IMethodInfoWrap> ReadAllMethods() => _readAllMethodsFieldDelegate?.Invoke();

        /// <summary>
        /// This constructor needs to be passed the instance of the object.
        /// </summary>
        /// <param name="instance">run-time instance of the FunctionIndex</param>
        public FunctionIndexAccessor(object instance)
        {
            Instance = instance;

            var builder = Reflect.OnInstance(Instance, "Microsoft.Azure.WebJobs.Host.Indexers.IFunctionIndex");
            if (builder.CanBind)
            {
                _readAllMethodsFieldDelegate = builder.ForMethod("ReadAllMethods", BindingFlags.Public | BindingFlags.Instance)
                    .BuildDelegate(o =>
                    {
                        var logger = Logging.GlobalLogger;
                        // Logs the runtime type of every result so a mismatch in the check below
                        // can be diagnosed.
                        logger.Debug("FunctionIndexAccessor - o.GetType().FullName: " + o.GetType().FullName);

                        // Only results that implement an ICollection of MethodInfo are accepted;
                        // any other shape returns null rather than being cast.
                        if (!(o is ICollection<MethodInfo>))
                            return null;

                        // The items are still cast to MethodInfo one by one, so this check only
                        // guards the enumeration itself.
                        if (!(o is IEnumerable<object> methods)) return null;
                        // Copied into a List so the wrapped methods are materialised once, not
                        // re-wrapped on every enumeration.
                        return new List<IMethodInfoWrap>(methods.Select(i => new MethodInfoWrap((MethodInfo) i)));
                    });
            }
        }
    }
}
