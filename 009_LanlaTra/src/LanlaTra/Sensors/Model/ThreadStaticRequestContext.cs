/*
 * Keeps the current RequestContext and the analysis flag in thread-static fields, so every
 * instance on a thread reports the same request. The context stays null and the flag false until
 * they are set on that thread.
 */
namespace LanlaTra.Sensors.Model
{
    using System;

    public class ThreadStaticRequestContext : IRequestContext
    {
        [ThreadStatic]
        private static RequestContext _context;

        [ThreadStatic]
        private static bool _shouldRequestBeAnalyzed;

        public RequestContext Current => ThreadStaticRequestContext._context;

        public void SetCurrent(RequestContext context)
        {
            ThreadStaticRequestContext._context = context;
        }

        public bool ShouldRequestBeAnalyzed
        {
            get => _shouldRequestBeAnalyzed;
            set => _shouldRequestBeAnalyzed = value;
        }
    }
}
