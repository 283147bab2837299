namespace LanlaTra.Instrumentation.Delegates
{
    /// <summary>
    /// A delegate used to signal host thread prolog and epilog events.
    /// </summary>
    /// <returns>Whether or not to run an assessment on the event.</returns>
    public delegate bool GetBoolDelegate();
}
