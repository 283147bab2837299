namespace LanlaTra.DataFlow
{
    /// <summary>
    /// Delegate that selects a target from a DataFlowContext in an Action.
    /// </summary>
    /// <param name="context">The DataFlowContext</param>
    public delegate object SelectTargetDelegate(ref DataFlowContext context);
}
