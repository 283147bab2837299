using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection
{
    /// <summary>
    /// Reads the convention builders of a Microsoft.AspNetCore.Routing.ModelEndpointDataSource (the
    /// data source of endpoints mapped with Map*), each wrapped in its accessor.
    /// </summary>
    public class ModelEndpointDataSourceAccessor : IObjectAccessor
    {
        private readonly Func<System.Collections.IEnumerable> _endpointConventionBuildersField;

        public bool IsFullyBound => Instance != null && _endpointConventionBuildersField != null;

        public object Instance { get; set; }

        public IEnumerable<DefaultEndpointConventionBuilderAccessor> EndpointConventionBuilders =>
            _endpointConventionBuildersField?.Invoke()?.Cast<object>().Select(builder => new DefaultEndpointConventionBuilderAccessor(builder));

        public ModelEndpointDataSourceAccessor(object instance)
        {
            Instance = instance;
            if (instance != null)
            {
                _endpointConventionBuildersField = Reflect.OnInstance(instance, "Microsoft.AspNetCore.Routing.ModelEndpointDataSource")
                                                          .ForField("_endpointConventionBuilders", BindingFlags.Instance | BindingFlags.NonPublic)
                                                          .BuildGetValueDelegate<System.Collections.IEnumerable>();
            }
        }
    }
}
