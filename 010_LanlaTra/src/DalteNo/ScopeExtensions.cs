using System;

namespace DalteNo
{
    /// <summary>
    /// Scope helper for fluent setup. Written from its caller (the server HTTP client factory).
    /// </summary>
    public static class ScopeExtensions
    {
        /// <summary>
        /// Runs <paramref name="action"/> on the value and returns the same value, so a chain of
        /// setup steps can follow a constructor.
        /// </summary>
        public static T Also<T>(this T value, Action<T> action)
        {
            action(value);
            return value;
        }
    }
}
