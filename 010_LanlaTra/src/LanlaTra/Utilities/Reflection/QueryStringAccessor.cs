/*
 * Mirrors PathStringAccessor for the ASP.NET Core QueryString type. The constructor binds a
 * delegate to the public Value property only when the instance is non-null and its type name
 * matches exactly.
 */
using System;
using System.Reflection;

namespace LanlaTra.Utilities.Reflection
{
    public class QueryStringAccessor : IPathStringAndQueryStringAccessor, IObjectAccessor
    {
        private readonly Func<string> _getStringValueDelegate;

        public bool IsFullyBound => Instance != null && _getStringValueDelegate != null;
        public object Instance { get; set; }
        /// <summary>
        /// Gives null both when the accessor is unbound and when the Value property returns null.
        /// </summary>
        public string GetValue() => _getStringValueDelegate?.Invoke();

        public QueryStringAccessor(object instance)
        {
            Instance = instance;

            if (instance == null)
            {
                return;
            }

            var builder = Reflect.OnInstance(instance, "Microsoft.AspNetCore.Http.QueryString");
            if (builder.CanBind)
            {
                _getStringValueDelegate = builder.ForProperty("Value", BindingFlags.Public | BindingFlags.Instance)
                                                 .BuildGetValueDelegate<string>();
            }
        }
    }
}
