/*
 * Adapts a collection of query argument definitions to an enumerator of QueryArgumentAccessor by
 * calling the wrapped object's public GetEnumerator through reflection. Each GetEnumerator call
 * copies the underlying collection into a fresh list and returns that list's enumerator. Later
 * changes to the source are therefore not seen by an enumerator already handed out.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection.GraphQL
{
	public class QueryArgumentsAccessor : IObjectAccessor
	{
		private readonly Func<IEnumerator<QueryArgumentAccessor>> _getEnumeratorDelegate;

		public bool IsFullyBound => _getEnumeratorDelegate != null;

		public object Instance { get; set; }

		public IEnumerator<QueryArgumentAccessor> GetEnumerator() => _getEnumeratorDelegate?.Invoke();

		public QueryArgumentsAccessor(object instance)
		{
			Instance = instance;
			var enumeratorBuilder = Reflect.OnInstanceSkipTypeCheck(Instance)
				.ForMethod("GetEnumerator", BindingFlags.Instance | BindingFlags.Public);

			_getEnumeratorDelegate = enumeratorBuilder
				.BuildDelegate(o =>
				{
					{
						var args = new List<QueryArgumentAccessor>();
						var type = o.GetType().FullName;
						// Only a List enumerator over GraphQL.Types.QueryArgument is copied. Any
						// other enumerator type, or one whose elements are not reference types,
						// yields an empty enumerator rather than null.
						if (type != null && type.StartsWith("System.Collections.Generic.List`1+Enumerator[[GraphQL.Types.QueryArgument"))
						{
							var enumerator = o as IEnumerator<object>;
							if (enumerator == null)
							{
								return (IEnumerator<QueryArgumentAccessor>)args.GetEnumerator();
							}

							while (enumerator.MoveNext())
							{
								args.Add(new QueryArgumentAccessor(enumerator.Current));
							}
						}
						return (IEnumerator<QueryArgumentAccessor>)args.GetEnumerator();
					}
				});
		}
	}
}
