namespace LanlaTra.Instrumentation.Delegates
{
    /// <summary>
    /// An action is defined as any assessment result function call, which contains a return value.
    /// If no return value, the construct is a result - meaning the code following the dataflow function call is dependent on the function call.
    /// </summary>
    /// <param name="ruleId">The identifier of the construct which called Method</param>
    /// <param name="returnObject">The sink body from which to base the dataflow</param>
    /// <param name="thisObject">The this object of the source body</param>
    /// <param name="paramArray">The parameter array from the source method body</param>
    /// <param name="metadata">Any metadata added to the calling body from the rules XML file as an attribute.</param>
    public delegate void DataflowDelegate(
        string ruleId,
        object returnObject,
        object thisObject,
        object[] paramArray,
        object metadata);

    /// <summary>
    /// An action is defined as any assessment result function call, which contains a return value.
    /// If no return value, the construct is a result - meaning the code following the dataflow function call is dependent on the function call.
    /// </summary>
    /// <param name="ruleId">The identifier of the construct which called Method</param>
    /// <param name="returnObject">The sink body from which to base the dataflow</param>
    /// <param name="thisObject">The this object of the source body</param>
    /// <param name="paramArray">The parameter array from the source method body</param>
    /// <param name="metadata">Any metadata added to the calling body from the rules XML file as an attribute.</param>
    public delegate object DataflowWithReturnDelegate(
        string ruleId,
        object returnObject,
        object thisObject,
        object[] paramArray,
        object metadata);
}
