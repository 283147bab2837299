using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using OwinMiddleware = System.Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>;

namespace EvraRel.Owin
{
    /// <summary>
    /// Middleware placed in the Owin pipeline that passes each request on to the next middleware
    /// </summary>
    public class TelrarioOwinMiddleware
    {
        /// <summary>
        /// Invoke Middleware
        /// </summary>
        /// <param name="next">next Owin Middleware in the pipeline</param>
        /// <param name="context">Owin Environment Context</param>
        public Task Invoke(OwinMiddleware next, IDictionary<string, object> context)
        {
            // This writes to standard output on every request that passes through the pipeline.
            Console.WriteLine("TelrarioOwinMiddleware invoked!");

            // The request is always forwarded unchanged, and the returned task is the next
            // middleware's own task.
            return next.Invoke(context);
        }
    }
}
