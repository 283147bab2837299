/*
 * Wraps an argument object of the type named by ArgumentTypeName and exposes its public Name
 * through a getter delegate built once by reflection, so each Name read invokes that delegate.
 */
using LanlaTra.Utilities.Reflection;
using System;
using System.Reflection;
using static JalveMex.Product.Assess.RouteCoverage.GraphQL.GraphQLConstants;

namespace JalveMex.Reflection.GraphQL
{
    public class ArgumentAccessor : IObjectAccessor
    {
        private readonly Func<string> _getNameDelegate;

        public bool IsFullyBound => _getNameDelegate != null;

        public object Instance { get; set; }

        public string Name => _getNameDelegate?.Invoke();

        public ArgumentAccessor(object instance)
        {
            Instance = instance;
            // A null instance leaves the delegate unbuilt, so IsFullyBound is false and Name
            // returns null.
            if (instance == null)
            {
                return;
            }

            _getNameDelegate = Reflect.OnInstance(instance, ArgumentTypeName)
                .ForProperty("Name", BindingFlags.Instance | BindingFlags.Public)
                .BuildGetValueDelegate<string>();
        }
    }
}
