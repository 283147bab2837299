/*
 * Wraps a selection-set AST object and exposes its Selections as a freshly built list of
 * FieldAccessor on every read.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using LanlaTra.Utilities.Reflection;
using static JalveMex.Product.Assess.RouteCoverage.GraphQL.GraphQLConstants;

namespace JalveMex.Reflection.GraphQL
{
	public class SelectionSetAccessor : IObjectAccessor
	{
		private readonly Func<IList<FieldAccessor>> _getSelectionsDelegate;

		public bool IsFullyBound => _getSelectionsDelegate != null;
		public object Instance { get; set; }
		public IList<FieldAccessor> Selections => _getSelectionsDelegate?.Invoke();

		public SelectionSetAccessor(object instance)
		{
			Instance = instance;
			if (instance == null)
			{
				return;
			}
			_getSelectionsDelegate = Reflect.OnInstance(instance, SelectionSetTypeName)
				.ForProperty("Selections", BindingFlags.Instance | BindingFlags.Public)
				.BuildGetValueDelegate(o =>
				{
					var fields = new List<FieldAccessor>();
					// A Selections value that is not an IEnumerable of a reference type gives an
					// empty list. Every item is wrapped, and items FieldAccessor cannot bind still
					// appear, with a null Name and IsFullyBound false.
					var list = o as IEnumerable<object>;
					if (list != null)
					{
						foreach (var field in list)
						{
							fields.Add(new FieldAccessor(field));
						}
					}

					return fields;
				});
		}
	}
}
