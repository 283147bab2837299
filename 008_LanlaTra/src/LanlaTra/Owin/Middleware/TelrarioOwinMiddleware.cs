namespace LanlaTra.Owin.Middleware
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    using DalteNo.CommonConfig;
    using DalteNo.Logs;
    using LanlaTra.Protect;
    using LanlaTra.Sensors;
    using LanlaTra.Sensors.Model;
    using Microsoft.Owin;

    /// <summary>
    /// Telrario middleware for .NET OWIN implementations.
    /// </summary>
    public class TelrarioOwinMiddleware
    {
        /// <summary>
        /// Read once at construction, so a later change to assess.enable does not alter whether
        /// per-request assess state is cleared here.
        /// </summary>
        private readonly bool _isAssessEnabled;
        private readonly bool _isProtectEnabled;
        private readonly AsyncLocalAssessContext _assessContext;
        private readonly IRequestContext _requestContext;
        private readonly IOwinRequestAnalysisDecider _requestAnalysisDecider;

        /// <summary>
        /// Initializes a new instance of the <see cref="TelrarioOwinMiddleware"/> class.
        /// </summary>
        /// <param name="config">
        /// The configuration.
        /// </param>
        /// <param name="agentContext">
        /// The AgentContext.
        /// </param>
        /// <param name="assessContext">
        /// The Assess Context.
        /// </param>
        /// <param name="requestAnalysisDecider">
        /// Decider used to then decide whether an OWIN request should be instrumented or not.
        /// </param>
        public TelrarioOwinMiddleware(
            IConfig config,
            IAgentContext agentContext,
            IAssessContext assessContext,
            IOwinRequestAnalysisDecider requestAnalysisDecider)
        {
            this._isAssessEnabled = config.GetBoolValue("assess.enable");
            this._isProtectEnabled = config.GetBoolValue("protect.enable");
            // The "as" cast yields null when the assess context is another implementation; the
            // finally block below then throws when assess is enabled.
            this._assessContext = agentContext.Assess as AsyncLocalAssessContext;
            this._requestContext = agentContext.Request;
            this._requestAnalysisDecider = requestAnalysisDecider;
        }

        /// <summary>
        /// This method is called on every OWIN request passing through the pipeline, 
        ///  and is used to instrument the request for security purposes.
        /// </summary>
        /// <param name="next">
        /// The next component registered in the OWIN pipeline.
        /// </param>
        /// <param name="context">
        /// The OWIN context.
        /// </param>
        /// <returns>
        /// A <see cref="Task" /> for purposes of running in a pipeline.
        /// </returns>
        public Task Invoke(Func<IDictionary<string, object>, Task> next, IDictionary<string, object> context)
        {
            return this.InvokeInternal(next, context);
        }

        private async Task InvokeInternal(
            Func<IDictionary<string, object>, Task> next,
            IDictionary<string, object> context)
        {
            try
            {
                // Wraps the environment dictionary so the decider can read path, method and
                // headers without copying it.
                var owinRequest = new OwinRequest(context);
                ResponseCaptureDecision responseCaptureDecision;
                // A failing decider must never stop the request: the pipeline still runs, just
                // with analysis turned off.
                try
                {
                    responseCaptureDecision = this._requestAnalysisDecider.Decide(owinRequest);
                    Logging.LogDebug(() => $"{nameof(TelrarioOwinMiddleware)}.{nameof(Invoke)}: Request Start - Url: {owinRequest.Path}. " +
                        $"ShouldBeAnalyzed: {responseCaptureDecision.ShouldAnalyzeRequest}. " +
                        $"ShouldCaptureResponse: {responseCaptureDecision.ShouldCaptureResponseBody}");
                }
                catch (Exception e)
                {
                    Logging.LogVerbose(() => $"{nameof(TelrarioOwinMiddleware)}.{nameof(Invoke)} - Url: {owinRequest.Path}. " +
                        $"Error deciding on request analysis. Error: {e}");
                    await this.InvokeSecurityPolicyPhases(next, context, false);
                    return;
                }

                if (!responseCaptureDecision.ShouldAnalyzeRequest)
                {
                    await this.InvokeSecurityPolicyPhases(next, context, false);
                    return;
                }

                // Every path reaches the same call and differs only in the flag, so next() runs
                // exactly once per request.
                await this.InvokeSecurityPolicyPhases(next, context, true);
            }
            finally
            {
                // Runs after every outcome, including exceptions from the pipeline, so no request
                // context carries over to the next request on this flow.
                this._requestContext.SetCurrent(null);
            }
        }

        /// <summary>
        /// Sets the per-request analysis flag, runs the rest of the pipeline, and always resets the
        /// flag and assess state afterwards.
        /// </summary>
        private async Task InvokeSecurityPolicyPhases(
            Func<IDictionary<string, object>, Task> next,
            IDictionary<string, object> context,
            bool isRequestBeingAnalyzed)
        {
            this._requestContext.ShouldRequestBeAnalyzed = isRequestBeingAnalyzed;
            try
            {
                await next(context);
            }
            catch (AttackBlockedException e)
            {
                Logging.LogWarning(() =>
                    "An attack blocked exception was thrown. This is informative only, no action is required. " + e.Url);
                // Rethrown unchanged so outer handlers still see the block; logging here only
                // records it.
                throw;
            }
            finally
            {
                // Assess data is per request; clearing it keeps traces and input sources from
                // leaking into a later request.
                if (this._isAssessEnabled)
                {
                    this._assessContext.ClearTraceMapOnCurrentRequest();
                    this._assessContext.ClearInputSourcesOnCurrentRequest();
                }

                this._requestContext.ShouldRequestBeAnalyzed = false;
            }
        }
    }
}
