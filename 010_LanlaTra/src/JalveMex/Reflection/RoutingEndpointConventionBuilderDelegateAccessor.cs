using System;
using System.Collections.Generic;
using System.Reflection;
using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection
{
    /// <summary>
    /// Reads the metadata items captured by the convention that
    /// RoutingEndpointConventionBuilderExtensions.WithMetadata adds (the closure's "items" field).
    /// </summary>
    public class RoutingEndpointConventionBuilderDelegateAccessor : IObjectAccessor
    {
        private readonly Func<IEnumerable<object>> _itemsField;

        public bool IsFullyBound => Instance != null && _itemsField != null;

        public object Instance { get; set; }

        public IEnumerable<object> Items => _itemsField?.Invoke();

        public RoutingEndpointConventionBuilderDelegateAccessor(object instance)
        {
            Instance = instance;
            if (instance != null)
            {
                _itemsField = Reflect.OnInstanceSkipTypeCheck(instance)
                                     .ForField("items", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                                     .BuildGetValueDelegate<IEnumerable<object>>();
            }
        }
    }
}
