namespace LanlaTra.Instrumentation.Delegates
{
    /// <summary>
    /// A delegate used to signal host thread prolog and epilog events.
    /// </summary>
    public delegate void VoidDelegate();
}
