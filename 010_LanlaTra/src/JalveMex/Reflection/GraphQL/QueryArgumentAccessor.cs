/*
 * Wraps one query argument definition and exposes only its Name through a reflected getter.
 */
using System;
using System.Reflection;
using LanlaTra.Utilities.Reflection;
using static JalveMex.Product.Assess.RouteCoverage.GraphQL.GraphQLConstants;

namespace JalveMex.Reflection.GraphQL
{
	public class QueryArgumentAccessor : IObjectAccessor
	{
		private readonly Func<string> _getNameDelegate;

		public bool IsFullyBound => _getNameDelegate != null;
		public object Instance { get; set; }
		public string Name => _getNameDelegate?.Invoke();
		public QueryArgumentAccessor(object instance)
		{
			Instance = instance;

			// Binding is skipped only when the runtime type name is known and does not start with
			// the query-argument type name. A null FullName makes the comparison false, so binding
			// goes ahead without the type check.
			if(instance.GetType().FullName?.StartsWith(QueryArgumentTypeName) == false)
			{
				return;
			}
			_getNameDelegate = Reflect.OnInstanceSkipTypeCheck(Instance)
				.ForProperty("Name", BindingFlags.Instance | BindingFlags.Public)
				.BuildGetValueDelegate<string>(null);
		}
	}
}
