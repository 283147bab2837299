namespace LanlaTra.Instrumentation.Delegates
{
    /// <summary>
    /// A delegate used to process a single object.
    /// </summary>
    /// <param name="singleObject">The object to process.</param>
    public delegate void SingleObjectDelegate(object singleObject);

    /// <summary>
    /// A delegate used to process a single object with a return value.
    /// </summary>
    /// <param name="singleObject">The object to process.</param>
    /// <returns>An object.</returns>
    public delegate object SingleObjectWithReturnDelegate(object singleObject);
}
