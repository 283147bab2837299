/*
 * Wraps a GraphQL field AST object so its Name and Arguments can be read through reflection-built
 * delegates, without a compile-time reference to that library. The constructor binds everything
 * once. After that, each property read calls a delegate against the wrapped object, and the
 * Arguments list is rebuilt on every read.
 */
using LanlaTra.Utilities.Reflection;
using System;
using System.Collections.Generic;
using System.Reflection;
using static JalveMex.Product.Assess.RouteCoverage.GraphQL.GraphQLConstants;

namespace JalveMex.Reflection.GraphQL
{
	public class FieldAccessor : IObjectAccessor
	{
		private readonly Func<string> _getNameDelegate;
		private readonly Func<object> _getArgumentsDelegate;
		/// <summary>
		/// Built only when the Arguments value read during construction is non-null, and that
		/// instance is the one the builder binds to. IsFullyBound does not check this delegate, so
		/// Arguments can be null even on a fully bound accessor.
		/// </summary>
		private readonly Func<List<ArgumentAccessor>> _getArgumentsEnumeratorDelegate;

		public bool IsFullyBound => _getNameDelegate != null && _getArgumentsDelegate != null;

		public object Instance { get; set; }
		public string Name => _getNameDelegate?.Invoke();
		public IList<ArgumentAccessor> Arguments => _getArgumentsEnumeratorDelegate?.Invoke();

		public FieldAccessor(object instance)
		{
			Instance = instance;

			if(instance == null)
			{
				return;
			}

			var reflectBuilder = Reflect.OnInstance(instance, FieldAstTypeTypeName);

			if (!reflectBuilder.CanBind)
			{
				return;
			}
			_getNameDelegate = reflectBuilder
				.ForProperty("Name", BindingFlags.Instance | BindingFlags.Public)
				.BuildGetValueDelegate<string>(null);

			_getArgumentsDelegate = reflectBuilder
				.ForProperty("Arguments", BindingFlags.Instance | BindingFlags.Public)
				.BuildGetValueDelegate<object>(null);

			var arguments = _getArgumentsDelegate?.Invoke();
			if(arguments != null)
			{
				var argumentBuilder = Reflect.OnInstance(arguments, ArgumentsTypeName)
					.ForMethod("GetEnumerator", BindingFlags.Instance | BindingFlags.Public);

				_getArgumentsEnumeratorDelegate = argumentBuilder
					.BuildDelegate(o =>
					{
						var args = new List<ArgumentAccessor>();
						var type = o.GetType().FullName;
						// Only a List enumerator over the argument type is walked, such as a
						// FullName beginning List`1+Enumerator[[<argument type name>. Any other
						// returned object gives an empty list.
						if (type != null &&
								type.StartsWith("System.Collections.Generic.List`1+Enumerator[[" + ArgumentTypeName))
						{
							// The cast relies on IEnumerator<T> covariance, so it succeeds only
							// for reference element types; otherwise the empty list is returned.
							var enumerator = o as IEnumerator<object>;
							if (enumerator == null)
							{
								return args;
							}

							while (enumerator.MoveNext())
							{
								args.Add(new ArgumentAccessor(enumerator.Current));
							}
						}

						return args;
					});
			}

		}
	}
}
