/*
 * Logical connector that combines patterns, where And is 0 and Or is 1.
 */
namespace DalteNo.Policy.Dataflow
{
    public enum PatternConnector
    {
        AndConnector = 0,
        OrConnector = 1
    }
}
