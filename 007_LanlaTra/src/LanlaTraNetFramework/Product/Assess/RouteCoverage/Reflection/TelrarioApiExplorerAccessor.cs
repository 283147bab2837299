/*
 * Wraps an object found by reflection and exposes its public instance ApiDescriptions property as
 * a collection of accessors. The constructor binds a getter delegate once, and only if the
 * reflection builder can bind to the instance. Each read of ApiDescriptions then runs that
 * delegate again, wrapping the elements anew through the factory. Without a bound delegate, the
 * property yields null.
 */
using LanlaTra.Utilities.Reflection;
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Reflection;
using LanlaTraNetFramework.Reflection;

namespace LanlaTraNetFramework.Product.Assess.RouteCoverage.Reflection
{
    public class TelrarioApiExplorerAccessor : ITelrarioApiExplorerAccessor, IObjectAccessor
    {
        private const string TypeName = "TelrarioApiExplorer";
        private const string ApiDescriptionsPropertyName = "ApiDescriptions";

        /// <summary>
        /// Callers can check this before reading ApiDescriptions, since an unbound getter makes
        /// that property return null.
        /// </summary>
        public bool IsFullyBound => Instance != null
                                    && _getApiDescriptionsDelegate != null;

        private readonly Func<Collection<IApiDescriptionAccessor>> _getApiDescriptionsDelegate;

        public object Instance { get; set; }

        public Collection<IApiDescriptionAccessor> ApiDescriptions => _getApiDescriptionsDelegate?.Invoke();

        public TelrarioApiExplorerAccessor(IObjectAccessorFactory factory, object instance)
        {
            Instance = instance;
            // A null instance leaves the delegate unbound, so IsFullyBound stays false.
            if (instance == null)
            {
                return;
            }

            var builder = Reflect.OnInstance(instance, TypeName);

            if (builder.CanBind)
            {
                _getApiDescriptionsDelegate = builder.ForProperty(ApiDescriptionsPropertyName, BindingFlags.Instance | BindingFlags.Public)
                    .BuildGetValueDelegate<Collection<IApiDescriptionAccessor>>(ret =>
                    {
                        var list = new Collection<IApiDescriptionAccessor>();
                        // The raw value is enumerated as a plain IEnumerable, and elements the
                        // factory cannot wrap (null result) are skipped, so the result may hold
                        // fewer items than the source.
                        foreach (var obj in (IEnumerable)ret)
                        {
                            var accessor = factory.Create<ApiDescriptionAccessor>(obj);
                            if (accessor != null)
                            {
                                list.Add(accessor);
                            }
                        }
                        
                        return list;
                    });
            }
        }
    }

}
