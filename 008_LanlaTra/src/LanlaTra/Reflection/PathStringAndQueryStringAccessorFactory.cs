/*
 * Chooses a query-string or path-string accessor by exact runtime type name, returning null for
 * null input or any other type.
 */
using System;

namespace LanlaTra.Reflection
{
	public class PathStringAndQueryStringAccessorFactory : IPathStringAndQueryStringAccessorFactory
	{
		public IPathStringAndQueryStringAccessor Create(object instance)
		{
			// This check must come first because GetType is called on the instance next.
			if (instance == null) return null;

			if (string.Equals(instance.GetType().ToString(), "Microsoft.AspNetCore.Http.QueryString", StringComparison.Ordinal))
			{
				return new QueryStringAccessor(instance);
			}

			if (string.Equals(instance.GetType().ToString(), "Microsoft.AspNetCore.Http.PathString", StringComparison.Ordinal))
			{
				return new PathStringAccessor(instance);
			}

			return null;
		}
	}
}
