/*
 * Fans each pipeline event out to a fixed array of listeners, calling them one by one in array
 * order for both begin and end. Exceptions are not caught, so if one listener throws, the
 * listeners after it are not called for that event. An empty array makes both methods do nothing.
 */
using System.Web;
using LanlaTra.AspNet.Framework.Pipeline.Listeners;
using LanlaTra.Product.Protect;

namespace LanlaTra.AspNet.Pipeline.Listeners
{
    public class PipelineListenerCollection : IPipelineListenerCollection
    {
        private readonly IAspNetPipelineListener[] _listeners;

        /// <summary>
        /// The array is kept as given, so its order decides the order in which listeners run.
        /// </summary>
        public PipelineListenerCollection(IAspNetPipelineListener[] listeners)
        {
            _listeners = listeners;
        }

        public void BeginRequest(HttpContextBase httpContext, ProtectInfo request)
        {
            for (var i = 0; i < _listeners.Length; i++)
            {
                _listeners[i].BeginRequest(httpContext, request);
            }
        }

        /// <summary>
        /// End notifications use the same forward order as begin; they do not run in reverse.
        /// </summary>
        public void EndRequest(HttpContextBase httpContext, ProtectInfo request, LanlaTra.Model.ResponseDefinition response)
        {
            for (var i = 0; i < _listeners.Length; i++)
            {
                _listeners[i].EndRequest(httpContext, request, response);
            }
        }
    }
}
