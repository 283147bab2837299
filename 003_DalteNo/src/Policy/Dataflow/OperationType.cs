/*
 * Kinds of dataflow operation; None is zero, so it is the default.
 */
namespace DalteNo.Policy.Dataflow
{
    public enum OperationType
    {
        None = 0,
        CollectionIndex = 1,
        StringBuilding = 2,
        StructDataflow = 3
    }
}
