/*
 * Returns an IndexAccessor only when the object's runtime type prints as System.Index; any other
 * type yields null instead of an unbound accessor.
 */
namespace LanlaTra.Reflection
{
    public class IndexAccessorFactory : IIndexAccessorFactory
    {
        private static readonly string TypeName = "System.Index";

        public IIndexAccessor Create(object instance)
        {
            if (!instance.GetType().ToString().Equals(TypeName))
            {
                return null;
            }

            return new IndexAccessor(instance);
        }
    }
}
