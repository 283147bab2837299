using LanlaTra.Model.Http;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Protect.Rules;

namespace LanlaTra
{
    /// <summary>
    /// The lifecycle for agent thread data is complicated, but at the end of the day it exists, is immutable, and is managed
    /// outside the app domain when there is an app domain. Within an app domain, it's necessary to get and set a very specific
    /// mutable, live instance of the agent thread data in memory at all times. There's also a fair amount of non-app domain
    /// agent code that also wants the mutable,live version of the thread data which the.IThread data container access exclusively.
    /// Finally, the .Net Core agent has app domain-esque code almost nowhere near the entry points of delegates, which things
    /// like the request context assume.
    ///
    /// The task here is to treat the .Net Core code like it's in an app domain while minimizing risk and changes to the
    /// original agent. The idea here is to attempt to hook that mutable, live object for Core agent, ensure the code reads
    /// our backup thread data on get(), and then the app domain thread lifetime code will persist it to the thread data container.
    ///
    /// This allows the originalQueryAssessAspect/TelrarioWebAspect style threading lifecycle to persist more or less unchanged.
    /// </summary>
    public class CompatibilityShimThreadDataContainer : IThreadDataContainer
    {
        private readonly IThreadDataContainer _wrappedThreadDataContainer;
        private readonly IRequestContext _wrappedRequestContext;
        private readonly IResponseContext _wrappedResponseContext;
        private readonly AsyncLocalAssessContext _wrappedAssessContext;

        public CompatibilityShimThreadDataContainer(IThreadDataContainer wrappedThreadDataContainer,
                                                    IRequestContext wrappedRequestContext,
                                                    IResponseContext wrappedResponseContext,
                                                    AsyncLocalAssessContext wrappedAssessContext)
        {
            _wrappedThreadDataContainer = wrappedThreadDataContainer;
            _wrappedRequestContext = wrappedRequestContext;
            _wrappedResponseContext = wrappedResponseContext;
            _wrappedAssessContext = wrappedAssessContext;
        }

        public IThreadData ThreadData
        {
            // Each read builds a fresh wrapper over the live contexts, so writes through the
            // returned object go straight to the request, response and assess contexts rather than
            // to a snapshot.
            get =>
                new CompatibilityShimThreadData(_wrappedThreadDataContainer.ThreadData,
                                                _wrappedRequestContext,
                                                _wrappedResponseContext,
                                                _wrappedAssessContext);

            set
            {
                // The wrapped container is written first so it holds the same data the live
                // contexts are about to receive; value must not be null here, since every later
                // line dereferences it.
                _wrappedThreadDataContainer.ThreadData = value;
                _wrappedRequestContext.ShouldRequestBeAnalyzed = value.ShouldThreadBeAnalyzed;
                _wrappedRequestContext.SetCurrent(value.Request);
                _wrappedRequestContext.ProtectContext = value.ProtectContext;
                _wrappedRequestContext.RequestActivity = value.RequestActivity;
                _wrappedResponseContext.State = value.ResponseState;
                // A null AssessContext clears the trace map and input sources on the live assess
                // context instead of leaving the previous request's values in place.
                _wrappedAssessContext.TraceMap = value.AssessContext?.TraceMap;
                _wrappedAssessContext.InputSources = value.AssessContext?.InputSources;
                var throttle = value.AssessContext?.ReportingThrottle;
                // Unlike the trace map, a null throttle is never written, so the live context
                // keeps whatever throttle it already had.
                if (throttle != null)
                {
                    _wrappedAssessContext.ReportingThrottle = throttle;
                }

                // Counters restart from the incoming values, or from zero for both when there is
                // no assess context.
                _wrappedAssessContext.InitializeCounters(value.AssessContext?.SourceEventCount ?? 0,
                                                         value.AssessContext?.PropagationEventCount ?? 0);
            }
        }

        /// <summary>
        /// The assess context and the analysis flag are left untouched here; only the request,
        /// protect, activity and response state are cleared along with the wrapped container.
        /// </summary>
        public void ClearThreadData()
        {
            _wrappedThreadDataContainer.ClearThreadData();
            _wrappedRequestContext.SetCurrent(null);
            _wrappedRequestContext.ProtectContext = null;
            _wrappedRequestContext.RequestActivity = null;
            _wrappedResponseContext.State = null;
        }

        /// <summary>
        /// Every member reads and writes the live contexts, so the inner thread data passed in is
        /// stored but never consulted.
        /// </summary>
        private class CompatibilityShimThreadData : IThreadData
        {
            private readonly IThreadData _threadData;
            private readonly IRequestContext _wrappedRequestContext;
            private readonly IResponseContext _wrappedResponseContext;
            private AsyncLocalAssessContext _wrappedAssessContext;

            public CompatibilityShimThreadData(IThreadData threadData,
                                               IRequestContext wrappedRequestContext,
                                               IResponseContext wrappedResponseContext,
                                               AsyncLocalAssessContext wrappedAssessContext)
            {
                _threadData = threadData;
                _wrappedRequestContext = wrappedRequestContext;
                _wrappedResponseContext = wrappedResponseContext;
                _wrappedAssessContext = wrappedAssessContext;
            }

            public bool ShouldThreadBeAnalyzed
            {
                get => _wrappedRequestContext.ShouldRequestBeAnalyzed;
                set => _wrappedRequestContext.ShouldRequestBeAnalyzed = value;
            }

            public RequestData Request
            {
                get => _wrappedRequestContext.Current;
                set => _wrappedRequestContext.SetCurrent(value);
            }

            public RequestActivity RequestActivity
            {
                get => _wrappedRequestContext.RequestActivity;
                set => _wrappedRequestContext.RequestActivity = value;
            }

            public ResponseState ResponseState
            {
                get => _wrappedResponseContext.State;
                set => _wrappedResponseContext.State = value;
            }

            public IAssessContext AssessContext
            {
                get => _wrappedAssessContext;
                set
                {
                    // Setting null only detaches this wrapper from the assess context; the live
                    // async-local assess context keeps its values.
                    if (value == null)
                    {
                        _wrappedAssessContext = null;
                        return;
                    }
                    
                    // Once detached, later non-null assignments are dropped, because there is no
                    // live context left to copy into.
                    if (_wrappedAssessContext != null)
                    {
                        _wrappedAssessContext.TraceMap = value.TraceMap;
                        _wrappedAssessContext.InputSources = value.InputSources;
                        // Here the throttle is copied even when null, unlike the container setter,
                        // which skips a null throttle.
                        _wrappedAssessContext.ReportingThrottle = value.ReportingThrottle;
                        _wrappedAssessContext.InitializeCounters(value.SourceEventCount, value.PropagationEventCount);
                    }
                }
            }

            public IProtectContext ProtectContext
            {
                get => _wrappedRequestContext.ProtectContext;
                set => _wrappedRequestContext.ProtectContext = value;
            }
        }
    }
}
