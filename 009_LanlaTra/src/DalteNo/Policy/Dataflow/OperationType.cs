/*
 * Kinds of dataflow operation, with None as the implicit zero default.
 */
namespace DalteNo.Policy.Dataflow
{
    public enum OperationType
    {
        None,
        CollectionIndex,
        StringBuilding,
        StructDataflow
    }
}
