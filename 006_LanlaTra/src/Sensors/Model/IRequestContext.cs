namespace LanlaTra.Sensors.Model
{
    /// <summary>
    /// This represents a shared context for the current request
    /// for an application, which could be Web or MVC.
    /// </summary>
    public interface IRequestContext
    {
        /// <summary>
        /// Gets the context information for the current request.
        /// </summary>
        RequestContext Current { get; }

        /// <summary>
        /// Sets the current request context
        /// </summary>
        /// <param name="context"></param>
        void SetCurrent(RequestContext context);

        /// <summary>
        /// Whether if the current request should be analyzed after filtering
        /// and actually have tainting done in it or not. This is different
        /// than sampling (and dropping) the request, as you just avoid marking
        /// it, but don't modify any input's value.
        /// </summary>
        bool ShouldRequestBeAnalyzed { get; set; }

    }
}
