/*
 * Wraps an object implementing the GraphQL schema interface and exposes its Query, Mutation and
 * Subscription root types. Each is wrapped in a new ComplexGraphTypeAccessor on every read. A null
 * instance leaves all three delegates null, so the properties return null.
 */
using System;
using System.Reflection;
using LanlaTra.Utilities.Reflection;
using static JalveMex.Product.Assess.RouteCoverage.GraphQL.GraphQLConstants;

namespace JalveMex.Reflection.GraphQL
{
	public class SchemaAccessor : IObjectAccessor
	{
		private readonly Func<ComplexGraphTypeAccessor> _getQueryDelegate;
		private readonly Func<ComplexGraphTypeAccessor> _getMutationDelegate;
		private readonly Func<ComplexGraphTypeAccessor> _getSubscriptionDelegate;

		public bool IsFullyBound => _getQueryDelegate != null &&
									_getMutationDelegate != null &&
									_getSubscriptionDelegate != null;
		public object Instance { get; set; }
		public ComplexGraphTypeAccessor Query => _getQueryDelegate?.Invoke();
		public ComplexGraphTypeAccessor Mutation => _getMutationDelegate?.Invoke();
		public ComplexGraphTypeAccessor Subscription => _getSubscriptionDelegate?.Invoke();

		public SchemaAccessor(object instance)
		{
			Instance = instance;
			if (instance == null)
			{
				return;
			}
			// Each root type is bound through a separate builder, so one can bind while another
			// does not. IsFullyBound is true only when all three delegates exist, and a delegate
			// left null makes only its own property return null.
			_getQueryDelegate = Reflect.OnInterfaceInstance(instance, ISchemaTypeName)
				.ForProperty("Query", BindingFlags.Instance | BindingFlags.Public)
				.BuildGetValueDelegate(o => new ComplexGraphTypeAccessor(o));
			_getMutationDelegate = Reflect.OnInterfaceInstance(instance, ISchemaTypeName)
				.ForProperty("Mutation", BindingFlags.Instance | BindingFlags.Public)
				.BuildGetValueDelegate(o => new ComplexGraphTypeAccessor(o));
			_getSubscriptionDelegate = Reflect.OnInterfaceInstance(instance, ISchemaTypeName)
				.ForProperty("Subscription", BindingFlags.Instance | BindingFlags.Public)
				.BuildGetValueDelegate(o => new ComplexGraphTypeAccessor(o));
		}
	}
}
