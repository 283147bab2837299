/*
 * Exposes two non-public members of the routing default endpoint convention builder: the endpoint
 * builder it configures and the list of convention actions it holds. Both getters are bound by
 * reflection in the constructor, and each property returns null when its getter was not bound.
 * IsFullyBound needs the instance and both getters.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using LanlaTra.Utilities.Reflection;
using Microsoft.AspNetCore.Builder;

namespace JalveMex.Reflection
{
    public class DefaultEndpointConventionBuilderAccessor : IObjectAccessor
    {
        public bool IsFullyBound
        {
            get
            {
                return Instance != null &&
                       _endpointBuilderProperty != null &&
                       _conventionsField != null;
            }
        }

        public object Instance { get; set; }

        public EndpointBuilder EndpointBuilder
        {
            get
            {
                if (_endpointBuilderProperty == null)
                {
                    return null;
                }
                return _endpointBuilderProperty();
            }
        }

        public List<Action<EndpointBuilder>> Conventions
        {
            get
            {
                if (_conventionsField == null)
                {
                    return null;
                }
                // The field holds a list object and the getter returns it as stored, so adding to
                // or removing from the returned list changes the conventions the builder itself
                // holds.
                return _conventionsField();
            }
        }

        public DefaultEndpointConventionBuilderAccessor(object instance)
        {
            Instance = instance;
            // The endpoint builder is a non-public property while the conventions are a non-public
            // field, so each needs its own binding on the same type name.
            _endpointBuilderProperty = LanlaTra.Utilities.Reflection.Reflect.OnInstance(Instance, "Microsoft.AspNetCore.Routing.DefaultEndpointConventionBuilder")
                                               .ForProperty("EndpointBuilder", BindingFlags.Instance | BindingFlags.NonPublic)
                                               .BuildGetValueDelegate<EndpointBuilder>();
            _conventionsField = LanlaTra.Utilities.Reflection.Reflect.OnInstance(Instance, "Microsoft.AspNetCore.Routing.DefaultEndpointConventionBuilder")
                                       .ForField("_conventions", BindingFlags.Instance | BindingFlags.NonPublic)
                                       .BuildGetValueDelegate<List<Action<EndpointBuilder>>>();
        }

        private readonly Func<EndpointBuilder> _endpointBuilderProperty;
        private readonly Func<List<Action<EndpointBuilder>>> _conventionsField;
    }
}
