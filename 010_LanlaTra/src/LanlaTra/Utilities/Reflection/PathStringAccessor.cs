/*
 * Reads the string Value of a boxed ASP.NET Core PathString through a property delegate built in
 * the constructor. The delegate is bound only for a non-null instance whose runtime type is
 * exactly PathString; otherwise it stays null.
 */
using System;
using System.Reflection;
using NLog;

namespace LanlaTra.Utilities.Reflection
{
    public class PathStringAccessor : IPathStringAndQueryStringAccessor, IObjectAccessor
    {
        private readonly Func<string> _getStringValueDelegate;

        public bool IsFullyBound => Instance != null && _getStringValueDelegate != null;
        public object Instance { get; set; }
        /// <summary>
        /// Returns null when the accessor is unbound, and also when the bound Value property itself
        /// returns null.
        /// </summary>
        public string GetValue() => _getStringValueDelegate?.Invoke();

        public PathStringAccessor(object instance)
        {
            Instance = instance;

            if (instance == null)
            {
                return;
            }

            var builder = Reflect.OnInstance(instance, "Microsoft.AspNetCore.Http.PathString");
            if (builder.CanBind)
            {
                _getStringValueDelegate = builder.ForProperty("Value", BindingFlags.Public | BindingFlags.Instance)
                                                    .BuildGetValueDelegate<string>();
            }
        }
    }
}
