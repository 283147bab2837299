/*
 * Wraps a GraphQL document object and exposes its original query text and its operations as
 * OperationAccessor wrappers. The constructor binds to the document type and builds a getter for
 * OriginalQuery. It then reads the Operations collection once and binds to that collection's
 * GetEnumerator. Each Operations read enumerates the captured collection into a new list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using LanlaTra.Utilities.Reflection;
using static JalveMex.Product.Assess.RouteCoverage.GraphQL.GraphQLConstants;

namespace JalveMex.Reflection.GraphQL
{
    public class DocumentAccessor : IObjectAccessor
    {
        private readonly Func<string> _getOriginalQueryDelegate;
        private readonly Func<IList<OperationAccessor>> _getOperationsDelegate;

        public bool IsFullyBound => _getOriginalQueryDelegate != null && _getOperationsDelegate != null;

        public object Instance { get; set; }

        public string OriginalQuery => _getOriginalQueryDelegate?.Invoke();

        public IList<OperationAccessor> Operations => _getOperationsDelegate?.Invoke();

        public DocumentAccessor(object instance)
        {
            Instance = instance;
            if (instance == null)
            {
                return;
            }

            var reflectBuilder = Reflect.OnInstance(instance, DocumentTypeName);
            // If the instance does not match DocumentTypeName, both delegates stay null and
            // IsFullyBound is false.
            if (!reflectBuilder.CanBind)
            {
                return;
            }

            _getOriginalQueryDelegate = reflectBuilder
                .ForProperty("OriginalQuery", BindingFlags.Instance | BindingFlags.Public)
                .BuildGetValueDelegate<string>();

            var getOperationsDelegate = reflectBuilder
                .ForProperty("Operations", BindingFlags.Instance | BindingFlags.Public)
                .BuildGetValueDelegate<object>();

            // The collection is read only here, so later Operations reads enumerate this object
            // even if the document's property would now return another.
            var operations = getOperationsDelegate?.Invoke();
            if (operations != null)
            {
                _getOperationsDelegate = Reflect.OnInstance(operations, OperationsTypeName)
                    .ForMethod("GetEnumerator", BindingFlags.Instance | BindingFlags.Public)
                    .BuildDelegate<List<OperationAccessor>>(o =>
                    {
                        var retVal = new List<OperationAccessor>();
                        var optsFullName = o.GetType().FullName;
                        // Only an enumerator whose type name starts with the List enumerator
                        // prefix followed by OperationTypeName is walked; any other enumerator
                        // yields an empty list instead of wrapping unknown items.
                        if (optsFullName?.StartsWith("System.Collections.Generic.List`1+Enumerator[[" + OperationTypeName) != true)
                        {
                            return retVal;
                        }
                        if (o is IEnumerator<object> enumOperationItems)
                        {
                            while (enumOperationItems.MoveNext())
                            {
                                retVal.Add(new OperationAccessor(enumOperationItems.Current));
                            }
                        }
                        return retVal;
                    });
            }
        }
    }
}
