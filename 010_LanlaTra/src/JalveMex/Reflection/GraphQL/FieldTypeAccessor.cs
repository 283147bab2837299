/*
 * Wraps a field-definition object, possibly of a derived type, and exposes its Name and its
 * Arguments. Arguments are wrapped in a new QueryArgumentsAccessor on each read so callers can
 * enumerate argument accessors.
 */
using LanlaTra.Utilities.Reflection;
using System;
using System.Reflection;
using static JalveMex.Product.Assess.RouteCoverage.GraphQL.GraphQLConstants;

namespace JalveMex.Reflection.GraphQL
{
	public class FieldTypeAccessor : IObjectAccessor
	{
		private readonly Func<string> _getNameDelegate;
		private readonly Func<QueryArgumentsAccessor> _getArgumentsDelegate;

		public bool IsFullyBound => _getNameDelegate != null && _getArgumentsDelegate != null;

		public object Instance { get; set; }
		public string Name => _getNameDelegate?.Invoke();
		public QueryArgumentsAccessor Arguments => _getArgumentsDelegate?.Invoke();

		/// <summary>
		/// Each property is bound through its own builder, and IsFullyBound reports whether both
		/// delegates were produced.
		/// </summary>
		public FieldTypeAccessor(object instance)
		{
			Instance = instance;

			_getNameDelegate = Reflect.OnDerivedInstance(Instance, FieldTypeTypeName)
				.ForProperty("Name", BindingFlags.Instance | BindingFlags.Public)
				.BuildGetValueDelegate<string>(null);

			_getArgumentsDelegate = Reflect.OnDerivedInstance(Instance, FieldTypeTypeName)
				.ForProperty("Arguments", BindingFlags.Instance | BindingFlags.Public)
				.BuildGetValueDelegate(o => new QueryArgumentsAccessor(o));

		}
	}
}
