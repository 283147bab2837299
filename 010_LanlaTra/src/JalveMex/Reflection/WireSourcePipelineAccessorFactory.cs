namespace JalveMex.Reflection
{
    /// <summary>
    /// A class factory used to create <see cref="WireSourcePipelineAccessor"/>.
    /// </summary>
    public class WireSourcePipelineAccessorFactory : IWireSourcePipelineAccessorFactory
    {
        /// <summary>
        /// Creates the specified middleware instance.
        /// </summary>
        /// <param name="middlewareInstance">The middleware instance.</param>
        /// <returns>An instance of the <see cref="WireSourcePipelineAccessor"/>.</returns>
        public IWireSourcePipelineAccessor Create(object middlewareInstance)
        {
            // Each call creates an accessor that binds its reflection afresh, so repeated calls on
            // the same middleware repeat that binding cost.
            return new WireSourcePipelineAccessor(middlewareInstance);
        }
    }
}
