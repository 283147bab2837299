/*
 * Wraps an already known value in a System.Lazy for callers expecting one.
 */
using System;

namespace YamlDotNet.Helpers
{
    internal static class Lazy
    {
        public static System.Lazy<T> FromValue<T>(T value)
        {
            return new System.Lazy<T>(value);
        }
    }
}
