/*
 * Reads the Value property of an ASP.NET Core PathString through a reflection-bound getter, so no
 * compile-time reference to that type is needed.
 */
using System;
using System.Reflection;

namespace LanlaTra.Reflection
{
	public class PathStringAccessor : IPathStringAndQueryStringAccessor
	{
		private readonly Func<string> _getStringValueDelegate;

		public bool IsFullyBound => this.Instance != null && this._getStringValueDelegate != null;

		public object Instance { get; set; }

		public string GetValue()
		{
			// Returns null when no getter was bound, such as for a null instance or a type-name
			// mismatch.
			return this._getStringValueDelegate?.Invoke();
		}

		public PathStringAccessor(object instance)
		{
			this.Instance = instance;

			if (instance == null) return;

			var reflect = Reflect.OnInstance(instance, "Microsoft.AspNetCore.Http.PathString");

			if (!reflect.CanBind) return;

			this._getStringValueDelegate = reflect
				.ForProperty("Value", BindingFlags.Instance | BindingFlags.Public)
				.BuildGetValueDelegate<string>();
		}
	}
}
