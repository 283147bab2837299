/*
 * Times the inventory pipeline listener's request hooks. Each hook opens a profiler step named
 * after the wrapped listener and the hook, then passes the call through untouched. The step is
 * disposed in a finally block, so the timing closes even if the wrapped listener throws.
 */
namespace LanlaTra.AspNet.Instrumentation.DiagnosticTimings
{
    using LanlaTra.Instrumentation.DiagnosticTimings;
    using LanlaTra.AspNet.Framework.Pipeline.Listeners;
    using System.Web;
    using LanlaTra.Product.Protect;
    using LanlaTra.Model;
    using LanlaTra.AspNet.Framework;

    public class WrappedInventoryPipelineListener : IAspNetPipelineListener
    {
        private readonly IProfilerStepFactory _profilerStepFactory;

        private readonly IAspNetPipelineListener _inventoryPipelineListener;

        /// <summary>
        /// Unlike the assess wrapper, takes the step factory through its interface; only the
        /// listener is asked for as the concrete InventoryPipelineListener.
        /// </summary>
        public WrappedInventoryPipelineListener(IProfilerStepFactory profilerStepFactory, InventoryPipelineListener inventoryPipelineListener)
        {
            _profilerStepFactory = profilerStepFactory;
            _inventoryPipelineListener = inventoryPipelineListener;
        }

        public void BeginRequest(HttpContextBase httpContext, ProtectInfo protectInfo)
        {
            // Produces InventoryPipelineListener_BeginRequest. The null-conditional dispose below
            // lets CreateStep return null without skipping the hook.
            var profilerStep = _profilerStepFactory.CreateStep(nameof(InventoryPipelineListener) + "_" + nameof(BeginRequest));

            try
            {
                _inventoryPipelineListener.BeginRequest(httpContext, protectInfo);
            }
            finally
            {
                profilerStep?.Dispose();
            }
        }

        public void EndRequest(HttpContextBase httpContext, ProtectInfo protectInfo, ResponseDefinition response)
        {
            // Produces InventoryPipelineListener_EndRequest, so begin and end are timed as
            // separate steps.
            var profilerStep = _profilerStepFactory.CreateStep(nameof(InventoryPipelineListener) + "_" + nameof(EndRequest));

            try
            {
                _inventoryPipelineListener.EndRequest(httpContext, protectInfo, response);
            }
            finally
            {
                profilerStep?.Dispose();
            }
        }
    }
}
