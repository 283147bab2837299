/*
 * Holds a class name and a method name as a read-only pair, both set once by the constructor and
 * never changed afterwards.
 */
namespace LanlaTra.Protect.Rules.Deserialization
{
    internal class ClassMethodPair
    {
        internal string ClassName { get; }
        internal string MethodName { get; }
        internal ClassMethodPair(string className, string methodName)
        {
            ClassName = className;
            MethodName = methodName;
        }
    }
}
