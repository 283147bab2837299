/*
 * Marks whether a data pointer targets the this object, a parameter or the return value, with
 * values fixed explicitly at 0, 1 and 2.
 */
namespace LanlaTra.Instrumentation
{
    public enum DataPointerType
    {
        ThisObject = 0,
        Parameter = 1,
        Return = 2
    }
}
