/*
 * Immutable pairing of a class name with a method name, both set once through the constructor.
 */
namespace LanlaTra.Product.Protect.Rules.Deserialization
{
    internal class ClassMethodPair
    {
        internal string ClassName { get; }
        internal string MethodName { get; }

        internal ClassMethodPair(string c, string m)
        {
            ClassName = c;
            MethodName = m;
        }
    }
}
