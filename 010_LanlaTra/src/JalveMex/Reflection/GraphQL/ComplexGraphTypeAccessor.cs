/*
 * Wraps an object through the interface named by IComplexGraphTypeName and builds getter delegates
 * for its Fields and Name properties; each Fields read fetches the current value and wraps it in a
 * new TypeFieldsAccessor.
 */
using LanlaTra.Utilities.Reflection;
using System;
using System.Reflection;
using static JalveMex.Product.Assess.RouteCoverage.GraphQL.GraphQLConstants;

namespace JalveMex.Reflection.GraphQL
{
    public class ComplexGraphTypeAccessor : IObjectAccessor
    {
        private readonly Func<TypeFieldsAccessor> _getFieldsDelegate;
        private readonly Func<string> _getNameDelegate;

        /// <summary>
        /// Only the Fields delegate counts here, so an accessor can be fully bound while Name still
        /// returns null.
        /// </summary>
        public bool IsFullyBound => _getFieldsDelegate != null;

        public object Instance { get; set; }

        public TypeFieldsAccessor Fields => _getFieldsDelegate?.Invoke();

        public string Name => _getNameDelegate?.Invoke();

        public ComplexGraphTypeAccessor(object instance)
        {
            Instance = instance;

            _getFieldsDelegate = Reflect.OnInterfaceInstance(Instance, IComplexGraphTypeName)
                .ForProperty("Fields", BindingFlags.Instance | BindingFlags.Public)
                .BuildGetValueDelegate<TypeFieldsAccessor>(o => new TypeFieldsAccessor(o));

            _getNameDelegate = Reflect.OnInterfaceInstance(Instance, IComplexGraphTypeName)
                .ForProperty("Name", BindingFlags.Instance | BindingFlags.Public)
                .BuildGetValueDelegate<string>();
        }
    }
}
