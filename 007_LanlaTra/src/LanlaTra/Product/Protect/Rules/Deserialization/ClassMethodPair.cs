/*
 * Immutable pairing of a class name with a method name, both fixed at construction.
 */
namespace LanlaTra.Product.Protect.Rules.Deserialization
{
    internal class ClassMethodPair
    {
        internal string ClassName { get; }
        internal string MethodName { get; }

        internal ClassMethodPair( string c, string m )
        {
            this.ClassName = c;
            this.MethodName = m;
        }
    }
}
