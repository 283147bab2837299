/*
 * Binds a getter on an explorer object's ApiDescriptions property and turns the raw collection
 * into ApiDescriptionAccessor wrappers. This makes it the outermost accessor here, from which the
 * description, action, controller and parameter accessors are reached. Unlike its sibling
 * accessors, it uses the Sensors.Utilities reflection types, and it captures the factory in the
 * lambda instead of storing it in a field.
 */
#nullable disable
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Reflection;

namespace LanlaTraNetFramework.Reflection
{
    /// <summary>
    /// Reads the ApiDescriptions property of a TelrarioApiExplorer instance and wraps each entry in
    /// an ApiDescriptionAccessor.
    /// </summary>
    public class TelrarioApiExplorerAccessor : ITelrarioApiExplorerAccessor, Sensors.Utilities.Reflection.IObjectAccessor
    {
        /// <summary>
        /// Unlike the other accessors' type names, this one carries no namespace. It is handed to
        /// Reflect.OnInstance as is.
        /// </summary>
        private static readonly string TypeName = "TelrarioApiExplorer";
        private static readonly string ApiDescriptionsPropertyName = "ApiDescriptions";

        private readonly Func<Collection<IApiDescriptionAccessor>> _getApiDescriptionsDelegate;

        public bool IsFullyBound => Instance is not null && _getApiDescriptionsDelegate is not null;

        public object Instance { get; set; }

        public Collection<IApiDescriptionAccessor> ApiDescriptions => _getApiDescriptionsDelegate?.Invoke();

        public TelrarioApiExplorerAccessor(Sensors.Utilities.Reflection.IObjectAccessorFactory factory, object instance)
        {
            Instance = instance;
            if (Instance is not null
                && Sensors.Utilities.Reflection.Reflect.OnInstance(instance, TypeName) is { CanBind: true } builder)
            {
                _getApiDescriptionsDelegate = builder.ForProperty(ApiDescriptionsPropertyName, BindingFlags.Public | BindingFlags.Instance)
                                                     .BuildGetValueDelegate<Collection<IApiDescriptionAccessor>>(ret =>
                                                     {
                                                         var _ = new Collection<IApiDescriptionAccessor>();
                                                         // The property value is treated only as IEnumerable,
                                                         // so the elements' static type does not matter here.
                                                         foreach (var objDescriptor in (IEnumerable)ret)
                                                         {
                                                             ApiDescriptionAccessor descriptor = factory.Create<ApiDescriptionAccessor>(objDescriptor);
                                                             // Null results from the factory are skipped, so the
                                                             // collection can be shorter than the source. For
                                                             // example, three raw descriptions where one wrap
                                                             // returns null yield two entries.
                                                             if (descriptor is not null)
                                                             {
                                                                 _.Add(descriptor);
                                                             }
                                                         }
                                                         return _;
                                                     });
            }
        }
    }
}
