/*
 * Creates an IndexAccessor only for a non-null instance whose runtime type name matches
 * System.Index exactly, compared ordinally. A null instance or any other type yields null instead
 * of an unbound accessor.
 */
using System;
using NLog;

namespace LanlaTra.Utilities.Reflection
{
    public class IndexAccessorFactory : IIndexAccessorFactory
    {
        private static readonly string TypeName = "System.Index"; // Implementation for this type is in IndexAccessor
        
        /// <inheritdoc/>
        public IIndexAccessor Create(object instance)
        {
            if (instance == null || !instance.GetType().ToString().Equals(TypeName, StringComparison.Ordinal))
            {
                return null;
            }

            return new IndexAccessor(instance);
        }
    }
}
