namespace LanlaTra.Product.Assess.Dataflow.Propagation.CreationPreconditions
{
    /// <summary>
    /// The ToString calls whose text only names the type (Span, Memory and their read-only forms),
    /// for which IgnoreStringReturnPatternFactory gives the pattern.
    /// </summary>
    public enum IgnoreStringReturnPatternType
    {
        SpanToString,
        ReadOnlySpanToString,
        MemoryToString,
        ReadOnlyMemoryToString
    }
}
