/*
 * Selects a method's this object, a parameter, or its return value.
 */
namespace LanlaTra.Instrumentation
{
    public enum DataPointerType
    {
        ThisObject,
        Parameter,
        Return
    }
}
