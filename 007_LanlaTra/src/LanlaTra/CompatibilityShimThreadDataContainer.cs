/*
 * Presents one IThreadData view over separately stored request, response and assess contexts.
 * Reading ThreadData builds a new wrapper on each call, and its properties read and write straight
 * through to the wrapped request and response contexts. Setting ThreadData stores the value in the
 * wrapped container and then copies each of its parts into those contexts. ClearThreadData empties
 * the wrapped container and resets the request and response fields, but leaves the analysis flag
 * and the assess context as they are.
 */
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.Reporting;
using LanlaTra.Product.Protect.Rules;

namespace LanlaTra;

public class CompatibilityShimThreadDataContainer : IThreadDataContainer
{
    private readonly IThreadDataContainer _wrappedThreadDataContainer;
    private readonly IRequestContext _wrappedRequestContext;
    private readonly IResponseContext _wrappedResponseContext;
    private readonly AsyncLocalAssessContext _wrappedAssessContext;

    public CompatibilityShimThreadDataContainer(
        IThreadDataContainer wrappedThreadDataContainer,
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
        // Each read makes a new wrapper, so clearing its AssessContext affects only that wrapper,
        // while its other setters change the shared contexts that later reads also see.
        get => new CompatibilityShimThreadData(
            _wrappedThreadDataContainer.ThreadData,
            _wrappedRequestContext,
            _wrappedResponseContext,
            _wrappedAssessContext);
        set
        {
            // The value is kept in the wrapped container, and each part is also pushed into the
            // contexts that the getter's wrapper reads from.
            _wrappedThreadDataContainer.ThreadData = value;
            _wrappedRequestContext.ShouldRequestBeAnalyzed = value.ShouldThreadBeAnalyzed;
            _wrappedRequestContext.SetCurrent(value.Request);
            _wrappedRequestContext.ProtectContext = value.ProtectContext;
            _wrappedRequestContext.RequestActivity = value.RequestActivity;
            _wrappedResponseContext.State = value.ResponseState;
            // TraceMap and InputSources are overwritten even when the value has no assess context,
            // which leaves them null.
            _wrappedAssessContext.TraceMap = value.AssessContext?.TraceMap;
            _wrappedAssessContext.InputSources = value.AssessContext?.InputSources;
            IReportingThrottle? throttle = value.AssessContext?.ReportingThrottle;
            // A missing throttle does not replace the current one, so an earlier throttle stays in
            // place.
            if (throttle != null)
            {
                _wrappedAssessContext.ReportingThrottle = throttle;
            }
            // With no assess context both counters restart at zero, for example
            // InitializeCounters(0, 0).
            _wrappedAssessContext.InitializeCounters(
                value.AssessContext?.SourceEventCount ?? 0,
                value.AssessContext?.PropagationEventCount ?? 0);
        }
    }

    public void ClearThreadData()
    {
        // ShouldRequestBeAnalyzed and the assess context are not reset here.
        _wrappedThreadDataContainer.ClearThreadData();
        _wrappedRequestContext.SetCurrent(null);
        _wrappedRequestContext.ProtectContext = null;
        _wrappedRequestContext.RequestActivity = null;
        _wrappedResponseContext.State = null;
    }

    private class CompatibilityShimThreadData : IThreadData
    {
        private readonly IThreadData _threadData;
        private readonly IRequestContext _wrappedRequestContext;
        private readonly IResponseContext _wrappedResponseContext;
        /// <summary>
        /// This field is not readonly, because the AssessContext setter can clear it.
        /// </summary>
        private AsyncLocalAssessContext _wrappedAssessContext;

        public CompatibilityShimThreadData(
            IThreadData threadData,
            IRequestContext wrappedRequestContext,
            IResponseContext wrappedResponseContext,
            AsyncLocalAssessContext wrappedAssessContext)
        {
            _threadData = threadData;
            _wrappedRequestContext = wrappedRequestContext;
            _wrappedResponseContext = wrappedResponseContext;
            _wrappedAssessContext = wrappedAssessContext;
        }

        /// <summary>
        /// Reads and writes use the request context's flag, not the stored IThreadData.
        /// </summary>
        public bool ShouldThreadBeAnalyzed
        {
            get => _wrappedRequestContext.ShouldRequestBeAnalyzed;
            set => _wrappedRequestContext.ShouldRequestBeAnalyzed = value;
        }

        public RequestData? Request
        {
            get => _wrappedRequestContext.Current;
            set => _wrappedRequestContext.SetCurrent(value);
        }

        public RequestActivity? RequestActivity
        {
            get => _wrappedRequestContext.RequestActivity;
            set => _wrappedRequestContext.RequestActivity = value;
        }

        public ResponseState? ResponseState
        {
            get => _wrappedResponseContext.State;
            set => _wrappedResponseContext.State = value;
        }

        public IAssessContext? AssessContext
        {
            get => _wrappedAssessContext;
            set
            {
                // A null value only drops this wrapper's reference, so the getter then returns
                // null and the shared assess context keeps its data.
                if (value == null)
                {
                    _wrappedAssessContext = null!;
                    return;
                }
                // The fields are copied into the existing shared context rather than replacing the
                // reference. Unlike the outer setter, a null throttle is copied here too. After
                // the reference has been cleared, this branch is skipped.
                if (_wrappedAssessContext != null)
                {
                    _wrappedAssessContext.TraceMap = value.TraceMap;
                    _wrappedAssessContext.InputSources = value.InputSources;
                    _wrappedAssessContext.ReportingThrottle = value.ReportingThrottle;
                    _wrappedAssessContext.InitializeCounters(
                        value.SourceEventCount,
                        value.PropagationEventCount);
                }
            }
        }

        public IProtectContext? ProtectContext
        {
            get => _wrappedRequestContext.ProtectContext;
            set => _wrappedRequestContext.ProtectContext = value;
        }
    }
}
