namespace LanlaTra.Instrumentation.Actions
{
    /// <summary>
    /// Picks the object of an instrumented call (this, return value or a parameter) that an action
    /// works on; RuleActionMapUtil builds one from a rule's target pointer.
    /// </summary>
    public delegate object SelectTargetDelegate(ref DataflowContext context);
}
