using System;

namespace LanlaTra.Reflection
{
    /// <summary>
    /// Create an <see cref="IIndexAccessor"/>
    /// </summary>
    public class IndexAccessorFactory : IIndexAccessorFactory
    {
        private static readonly string TypeName = "System.Index";

        /// <summary>
        /// Factory method create an <see cref="IIndexAccessor"/>.  If the object is not an index accessor it returns null
        /// </summary>
        /// <param name="instance"></param>
        /// <returns></returns>
        public IIndexAccessor Create(object instance)
        {
            // The type's name is compared as text, not the type itself, so a same-named type from
            // any assembly qualifies. A null instance throws here instead of returning null.
            if (!string.Equals(instance.GetType().ToString(), TypeName, StringComparison.Ordinal)) return null;

            return new IndexAccessor(instance);
        }
    }
}
