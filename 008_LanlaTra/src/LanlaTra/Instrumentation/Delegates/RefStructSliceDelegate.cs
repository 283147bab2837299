namespace LanlaTra.Instrumentation.Delegates
{
    //
    // An action is defined as any assessment result function call, which contains a return value.
    // If no return value, the construct is a result - meaning the code following the dataflow function call is dependent on the function call.
    //
    // ruleId: The identifier of the construct which called Method
    // returnIntPin: The sink body from which to base the dataflow
    // thisIntPin: The this object of the source body
    //
    public delegate void RefStructSliceDelegate(
        string ruleId,
        long returnIntPin,
        long thisIntPin,
        int startIndex,
        int length);
}
