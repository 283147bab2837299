/*
 * Decorates the inventory pipeline listener by timing each of its begin and end callbacks in its
 * own profiler step. Arguments are forwarded unchanged, and disposing the step at the end of the
 * `using` block closes it even when the inner call throws.
 */
#pragma warning disable 1591

using System.Web;
using LanlaTra.AspNet.Pipeline.Listeners;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess;

namespace LanlaTra.AspNet.DiagnosticTimings
{
    public class WrappedInventoryPipelineListener : IAspNetPipelineListener
    {
        private readonly IProfilerStepFactory _profilerStepFactory;
        private readonly IAspNetPipelineListener _inventoryPipelineListener;

        /// <summary>
        /// Unlike the assess and protect wrappers, this one takes any `IProfilerStepFactory` rather
        /// than a dedicated concrete factory.
        /// </summary>
        public WrappedInventoryPipelineListener(IProfilerStepFactory profilerStepFactory, InventoryPipelineListener inventoryPipelineListener)
        {
            _profilerStepFactory = profilerStepFactory;
            _inventoryPipelineListener = inventoryPipelineListener;
        }

        public void BeginRequest(HttpContextBase httpContext, RequestData request)
        {
            using (_profilerStepFactory.CreateStep($"{nameof(InventoryPipelineListener)}_{nameof(BeginRequest)}"))
            {
                _inventoryPipelineListener.BeginRequest(httpContext, request);
            }
        }

        public void EndRequest(HttpContextBase httpContext, RequestData request, ResponseDefinition response)
        {
            // Produces the step name `InventoryPipelineListener_EndRequest`, which keeps it apart
            // from the other wrappers' steps.
            using (_profilerStepFactory.CreateStep($"{nameof(InventoryPipelineListener)}_{nameof(EndRequest)}"))
            {
                _inventoryPipelineListener.EndRequest(httpContext, request, response);
            }
        }
    }
}
