/*
 * Same type-name gate as the Index factory, but for System.Range: any other runtime type yields
 * null.
 */
namespace LanlaTra.Reflection
{
    public class RangeAccessorFactory : IRangeAccessorFactory
    {
        private static readonly string TypeName = "System.Range";

        public IRangeAccessor Create(object instance)
        {
            return instance.GetType().ToString() != TypeName ? null : new RangeAccessor(instance);
        }
    }
}
