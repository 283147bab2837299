/*
 * Dataflow position: the instance, a parameter or the return value.
 */
namespace DalteNo.Policy.Dataflow
{
    public enum DataPointerType
    {
        ThisObject = 0,
        Parameter = 1,
        Return = 2
    }
}
