/*
 * Wraps an object expected to be exactly a Microsoft.Owin.Builder.AppBuilder. The constructor
 * builds delegates for three members: the non-public static ToMiddlewareFactory method, the
 * private _middleware list and the public Properties. When the object's type name differs, every
 * delegate stays null and IsFullyBound reports false.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using LanlaTra.Utilities.Reflection;

namespace EvraRel.Reflection
{
	public class AppBuilderAccessor : IObjectAccessor
	{
		
		/// <summary>
		/// Properties is not part of this check. Calling a member whose delegate is null
		/// dereferences null.
		/// </summary>
		public bool IsFullyBound { get { return _tomiddlewarefactory != null && _middleware != null; } }

		public object Instance { get; set; }

		private readonly Func<object[], Tuple<Type, Delegate, object[]>> _tomiddlewarefactory;
		public Tuple<Type, Delegate, object[]> ToMiddlewareFactory(Delegate middleware, params object[] arguments)
		{
			// The array holds the middleware as the first argument and the whole arguments array
			// as the second.
			return _tomiddlewarefactory.Invoke(new object[] { middleware, arguments });
		}

		/// <summary>
		/// Returns the builder's own list object, so inserting into it changes the pipeline the
		/// builder later builds.
		/// </summary>
		public IList<Tuple<Type, Delegate, object[]>> Middleware { get { return _middleware.Invoke(); } }
		public IDictionary<string, object> Properties { get { return _properties.Invoke(); } }
		
		private readonly Func<IList<Tuple<Type, Delegate, object[]>>> _middleware;
		private readonly Func<IDictionary<string, object>> _properties;

		public AppBuilderAccessor(object instance)
		{
			Instance = instance;

			_tomiddlewarefactory = Reflect.OnStatic(instance.GetType(), "Microsoft.Owin.Builder.AppBuilder")
				.ForMethod("ToMiddlewareFactory", BindingFlags.Static | BindingFlags.NonPublic)
				.BuildDelegateWithParameters<Tuple<Type, Delegate, object[]>>();

			var builder = Reflect.OnInstance(instance, "Microsoft.Owin.Builder.AppBuilder");
			_middleware = builder.ForField("_middleware", BindingFlags.Instance | BindingFlags.NonPublic)
				.BuildGetValueDelegate<IList<Tuple<Type, Delegate, object[]>>>();

			_properties = builder.ForProperty("Properties", BindingFlags.Instance | BindingFlags.Public)
				.BuildGetValueDelegate<IDictionary<string, object>>();
		}
	}
}
