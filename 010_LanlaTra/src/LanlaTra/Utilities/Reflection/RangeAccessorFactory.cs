/*
 * Creates a RangeAccessor only when the instance is non-null and its runtime type name equals
 * System.Range exactly. Otherwise it returns null, so this factory never produces an unbound
 * accessor.
 */
using System;
using NLog;

namespace LanlaTra.Utilities.Reflection
{
    public class RangeAccessorFactory : IRangeAccessorFactory
    {
        private const string TypeName = "System.Range"; // Implementation for this type is in RangeAccessor
        
        /// <inheritdoc/>
        public IRangeAccessor Create(object instance)
        {
            if (instance == null || !instance.GetType().ToString().Equals(TypeName, StringComparison.Ordinal))
            {
                return null;
            }

            return new RangeAccessor(instance);
        }
    }
}
