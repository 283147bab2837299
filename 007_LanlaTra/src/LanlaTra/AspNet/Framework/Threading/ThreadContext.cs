using DalteNo.Logs;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Protect.Rules;

namespace LanlaTra.AspNet.Framework.Threading
{
    /// <summary>
    /// Represents the essential information about a request and related thread data.
    /// </summary>
    public class ThreadContext
    {
        /// <summary>The ASP.NET thread id for the first thread to process the request.</summary>
        public int ParentThreadId { get; }

        /// <summary>Determines whether the request should be analyzed by Telrario.</summary>
        public bool ShouldRequestBeAnalyzed { get; }

        /// <summary>Represents a <see cref="RequestData"/> object, capturing information about the current request.</summary>
        public RequestData Request { get; }

        /// <summary>Represents a <see cref="RequestActivity"/> object, capturing information about activities of interest that should be immediately reported to teamserver.</summary>
        public RequestActivity RequestActivity { get; }

        /// <summary>Represents a <see cref="ResponseState"/> object, capturing information about the response.</summary>
        public ResponseState ResponseState { get; }

        /// <summary>Assess-specific context for the request.</summary>
        public IAssessContext AssessContext { get; }

        /// <summary>Protect-specific context for the request.</summary>
        public IProtectContext ProtectContext { get; }

        /// <summary>The <see cref="TelrarioMiniProfiler"/> pertaining to the request being processed by the <see cref="ThreadContext"/>.</summary>
        public TelrarioMiniProfiler CurrentProfiler { get; set; }

        /// <summary>
        /// Correlation id, if present, on the request that generated this thread context.
        /// </summary>
        public CorrelationId CorrelationId { get; }

        /// <summary>
        /// Contexts are immutable apart from CurrentProfiler; a changed decision or data requires a
        /// new instance.
        /// </summary>
        public ThreadContext(
            bool shouldRequestBeAnalyzed,
            RequestData request,
            RequestActivity requestActivity,
            ResponseState responseState,
            IAssessContext assessContext,
            IProtectContext protectContext,
            CorrelationId correlationId,
            int parentThreadId)
        {
            ParentThreadId = parentThreadId;

            ShouldRequestBeAnalyzed = shouldRequestBeAnalyzed;

            Request = request;
            RequestActivity = requestActivity;
            ResponseState = responseState;
            AssessContext = assessContext;
            ProtectContext = protectContext;

            // The correlation id is stored so continuing threads can rejoin the same logging
            // scope.
            CorrelationId = correlationId;
        }
    }
}
