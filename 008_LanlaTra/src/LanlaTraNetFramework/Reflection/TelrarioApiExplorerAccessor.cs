/*
 * Serves as the root of the accessor tree: it reads the ApiDescriptions property of the wrapped
 * explorer object and turns each element into an ApiDescriptionAccessor through the factory, which
 * in turn wraps action and parameter descriptors. The getter delegate is built once in the
 * constructor and stays null when there is no instance or it cannot be bound, so ApiDescriptions
 * then returns null rather than an empty collection.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Reflection;
using LanlaTra.Utilities.Reflection;

namespace LanlaTraNetFramework.Reflection
{
    /// <summary>
    /// Wraps a TelrarioApiExplorer object by reflection and exposes its API descriptions as
    /// accessors.
    /// </summary>
    public class TelrarioApiExplorerAccessor : ITelrarioApiExplorerAccessor
    {
        private static readonly string TypeName = "TelrarioApiExplorer";
        private static readonly string ApiDescriptionsPropertyName = "ApiDescriptions";
        private readonly Func<Collection<IApiDescriptionAccessor>> _getApiDescriptionsDelegate;

        /// <summary>
        /// False when no explorer object is wrapped or its ApiDescriptions property could not be
        /// bound.
        /// </summary>
        public bool IsFullyBound => Instance != null && _getApiDescriptionsDelegate != null;

        public object Instance { get; set; }

        public Collection<IApiDescriptionAccessor> ApiDescriptions
        {
            get
            {
                // An unbound getter yields null, so callers must tell this apart from an explorer
                // with no descriptions, which gives an empty collection.
                if (_getApiDescriptionsDelegate == null)
                {
                    return null;
                }

                return _getApiDescriptionsDelegate();
            }
        }

        public TelrarioApiExplorerAccessor(IObjectAccessorFactory factory, object instance)
        {
            Instance = instance;

            if (Instance != null)
            {
                var reflectBuilder = Reflect.OnInstance(instance, TypeName);
                if (!reflectBuilder.CanBind)
                {
                    return;
                }

                // The raw property value is enumerated as a plain IEnumerable, so each element is
                // passed to the factory as an object whatever its type.
                _getApiDescriptionsDelegate = reflectBuilder.ForProperty(ApiDescriptionsPropertyName, BindingFlags.Instance | BindingFlags.Public).BuildGetValueDelegate<Collection<IApiDescriptionAccessor>>(ret =>
                {
                    Collection<IApiDescriptionAccessor> collection = new Collection<IApiDescriptionAccessor>();

                    foreach (object apiDescrObj in (IEnumerable)ret)
                    {
                        var apiDescriptionAccessor = factory.Create<ApiDescriptionAccessor>(apiDescrObj);
                        // Null accessors from the factory are dropped, so the result can be
                        // shorter than the source: three descriptions with one null result give
                        // two entries.
                        if (!(apiDescriptionAccessor is null))
                        {
                            collection.Add(apiDescriptionAccessor);
                        }
                    }

                    return collection;
                });
            }
        }
    }
}
