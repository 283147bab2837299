using LanlaTra.Sensors;

namespace LanlaTra.Model
{
    /// <summary>
    /// Provides access to the current request context.
    /// </summary>
    public interface IRequestContext
    {
        /// <summary>
        /// Gets the current request context.
        /// </summary>
        RequestContext Current { get; }

        /// <summary>
        /// Set the current request context.
        /// </summary>
        /// <param name="context">The request context.</param>
        void SetCurrent(RequestContext context);

        /// <summary>
        /// A per-request flag, also readable and writable through the
        /// Get/SetShouldRequestBeAnalyzed delegate names.
        /// </summary>
        bool ShouldRequestBeAnalyzed { get; set; } 

    }
}
