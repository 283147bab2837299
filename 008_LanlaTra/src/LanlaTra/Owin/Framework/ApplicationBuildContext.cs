using EvraRel.Reflection;

namespace LanlaTra.Owin.Framework
{
    /// <summary>
    /// Stores information about the initialization and creation of the Core.Owin application,
    /// to share application properties within the OWIN pipeline. This is a scoped instance tied to the middleware.
    ///
    /// Effectively this is bridge from http application instrumentation to owin middleware host configuration.
    /// </summary>
    public class ApplicationBuildContext : IApplicationBuildContext
    {
        private readonly IGlobalApplicationBuildContext _globalApplicationBuildContext;

        /// <summary>
        /// Gets a value indicating is any data is initialized for this instance.
        /// </summary>
        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Configured http application.
        /// </summary>
        private HttpConfigurationAccessor _httpConfigurationAccessor;

        /// <summary>
        /// Create a new instance of the <see cref="ApplicationBuildContext"/> class.
        /// </summary>
        /// <param name="globalApplicationBuildContext">
        /// A singleton instance of the <see cref="IGlobalApplicationBuildContext"/> interface.
        /// </param>
        public ApplicationBuildContext(IGlobalApplicationBuildContext globalApplicationBuildContext)
        {
            _globalApplicationBuildContext = globalApplicationBuildContext;
        }

        /// <summary>
        /// Initializes data from an application.
        /// </summary>
        /// <param name="httpConfigurationAccessor">Updated http application.</param>
        public void InitializeFromApplication(HttpConfigurationAccessor httpConfigurationAccessor)
        {
            // The flag is set before the global callback, so the callback sees this instance as
            // initialized. It stays true even if the accessor passed in is null.
            IsInitialized = true;

            _httpConfigurationAccessor = httpConfigurationAccessor;
            // The accessor is stored first, so GetHttpConfiguration returns it during the
            // callback. Calling this again replaces the accessor and notifies the global context a
            // second time.
            _globalApplicationBuildContext.OnApplicationBuilt(this);
        }

        /// <summary>
        /// Gets the initialized <see cref="HttpConfigurationAccessor"/>
        /// </summary>
        /// <returns>The configured http application.</returns>
        public HttpConfigurationAccessor GetHttpConfiguration()
        {
            // Returns null until InitializeFromApplication has run.
            return _httpConfigurationAccessor;
        }
    }
}
