/*
 * Dispatches on the instance's exact runtime type name to either a QueryStringAccessor or a
 * PathStringAccessor, both exposed through the same string-value interface. A null instance and
 * every other type give null, so callers must null-check the result.
 */
using System;
using NLog;

namespace LanlaTra.Utilities.Reflection
{
    public class PathStringAndQueryStringAccessorFactory : IPathStringAndQueryStringAccessorFactory
    {
        public IPathStringAndQueryStringAccessor Create(object instance)
        {
            if (instance == null)
            {
                return null;
            }
            else if (instance.GetType().ToString().Equals("Microsoft.AspNetCore.Http.QueryString", StringComparison.Ordinal))
            {
                return new QueryStringAccessor(instance);
            }
            else if (instance.GetType().ToString().Equals("Microsoft.AspNetCore.Http.PathString", StringComparison.Ordinal))
            {
                return new PathStringAccessor(instance);
            }

            return null;
        }
    }
}
