/*
 * Stores the current request context and the analyze flag in ThreadStatic fields, so each thread
 * sees only its own values across all instances. A thread that never set them sees null and false.
 */
namespace LanlaTra.Model
{
    public class ThreadStaticRequestContext : IRequestContext
    {
        [System.ThreadStatic]
        private static Sensors.RequestContext _context;
        public Sensors.RequestContext Current => _context;

        public void SetCurrent(Sensors.RequestContext context)
        {
            _context = context;
        }

        [System.ThreadStatic]
        private static bool _shouldRequestBeAnalyzed;

        public bool ShouldRequestBeAnalyzed
        {
            get => _shouldRequestBeAnalyzed;
            set => _shouldRequestBeAnalyzed = value;
        }
    }
}
