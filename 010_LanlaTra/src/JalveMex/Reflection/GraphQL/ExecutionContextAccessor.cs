/*
 * Wraps an execution context object of the type named by ExecutionContextTypeName and exposes its
 * Schema, reading the property through a reflected getter and wrapping each result in a new
 * SchemaAccessor.
 */
using LanlaTra.Utilities.Reflection;
using System;
using System.Reflection;
using static JalveMex.Product.Assess.RouteCoverage.GraphQL.GraphQLConstants;

namespace JalveMex.Reflection.GraphQL
{
    public class ExecutionContextAccessor : IObjectAccessor
    {
        private readonly Func<SchemaAccessor> _getSchemaDelegate;

        public bool IsFullyBound => _getSchemaDelegate != null;

        public object Instance { get; set; }

        public SchemaAccessor Schema => _getSchemaDelegate?.Invoke();

        public ExecutionContextAccessor(object instance)
        {
            Instance = instance;
            // A null instance leaves the getter unbuilt, so IsFullyBound is false and Schema
            // returns null.
            if (instance == null)
            {
                return;
            }

            _getSchemaDelegate = Reflect.OnInstance(instance, ExecutionContextTypeName)
                .ForProperty("Schema", BindingFlags.Instance | BindingFlags.Public)
                .BuildGetValueDelegate<SchemaAccessor>(o => new SchemaAccessor(o));
        }
    }
}
