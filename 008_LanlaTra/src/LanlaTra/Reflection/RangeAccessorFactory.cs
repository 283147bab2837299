using System;

namespace LanlaTra.Reflection
{
    /// <summary>
    /// Create an <see cref="IRangeAccessor"/>
    /// </summary>
    public class RangeAccessorFactory : IRangeAccessorFactory
    {
        private static readonly string TypeName = "System.Range";

        /// <summary>
        /// Factory method create an <see cref="IRangeAccessor"/>.  If the object is not a range it returns null
        /// </summary>
        /// <param name="instance"></param>
        /// <returns></returns>
        public IRangeAccessor Create(object instance)
        {
            // The match is by type name only. A null instance throws here instead of returning
            // null.
            if (!string.Equals(instance.GetType().ToString(), TypeName, StringComparison.Ordinal)) return null;

            return new RangeAccessor(instance);
        }
    }
}
