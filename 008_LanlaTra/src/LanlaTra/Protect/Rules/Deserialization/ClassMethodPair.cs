/*
 * Holds an immutable pair of a class name and a method name, set once by the constructor.
 */
namespace LanlaTra.Protect.Rules.Deserialization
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
