namespace LanlaTra.Sensors.Model
{
    public class ThreadStaticRequestContext : IRequestContext
    {
        /// <summary>
        /// Each thread holds its own context; work continued on another thread will not see the
        /// value set here.
        /// </summary>
        [System.ThreadStatic]
        static RequestContext _context;
        public RequestContext Current => _context;
        public void SetCurrent(RequestContext context) => _context = context;

        /// <summary>
        /// Defaults to false on every thread until it is set explicitly.
        /// </summary>
        [System.ThreadStatic]
        static bool _shouldRequestBeAnalyzed;

        /// <summary>
        /// Get/set whether or not this request is eligible to be analyzed.
        /// </summary>
        public bool ShouldRequestBeAnalyzed
        {
            get => _shouldRequestBeAnalyzed; set => _shouldRequestBeAnalyzed = value;
        }
    }
}
