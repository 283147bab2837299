using System.Collections.Generic;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.Tracking
{
    /// <summary>
    /// Per-call tracking state of a dataflow rule: which parameters, which elements of a collection
    /// parameter and whether the receiver carry a trace, and every trace found along the way in the
    /// order it was found.
    /// </summary>
    public class TrackingContext
    {
        private AssessTrace _thisTrace;
        private Dictionary<int, AssessTrace> _parameterTraces;
        private Dictionary<int, Dictionary<int, AssessTrace>> _collectionParameterTraces;

        /// <summary>
        /// Every trace added to this context, the receiver's, the parameters' and the collection
        /// elements', in the order they were added.
        /// </summary>
        public List<AssessTrace> PreviousTraces { get; } = new List<AssessTrace>();

        public bool HasPreviousTraces => PreviousTraces.Count > 0;

        public void AddTraceForThis(AssessTrace trace)
        {
            _thisTrace = trace;
            PreviousTraces.Add(trace);
        }

        public void AddTraceForParameter(AssessTrace trace, int parameterIndex)
        {
            if (_parameterTraces == null)
            {
                _parameterTraces = new Dictionary<int, AssessTrace>();
            }

            _parameterTraces[parameterIndex] = trace;
            PreviousTraces.Add(trace);
        }

        /// <summary>
        /// Records the trace of one element of a collection parameter (a string array). The
        /// parameter then counts as tracked, while the trace of the parameter itself stays unset.
        /// </summary>
        public void AddTraceForCollectionParameter(int parameterIndex, AssessTrace trace, int elementIndex)
        {
            if (_collectionParameterTraces == null)
            {
                _collectionParameterTraces = new Dictionary<int, Dictionary<int, AssessTrace>>();
            }

            if (!_collectionParameterTraces.TryGetValue(parameterIndex, out var elements))
            {
                elements = new Dictionary<int, AssessTrace>();
                _collectionParameterTraces[parameterIndex] = elements;
            }

            elements[elementIndex] = trace;
            PreviousTraces.Add(trace);
        }

        public bool IsThisTracked()
        {
            return _thisTrace != null;
        }

        public bool IsParameterTracked(int parameterIndex)
        {
            return (_parameterTraces != null && _parameterTraces.ContainsKey(parameterIndex))
                || (_collectionParameterTraces != null && _collectionParameterTraces.ContainsKey(parameterIndex));
        }

        /// <summary>
        /// Null when the receiver carries no trace.
        /// </summary>
        public AssessTrace GetTraceForThis()
        {
            return _thisTrace;
        }

        /// <summary>
        /// Null when the parameter itself carries no trace (a tracked collection parameter has
        /// traces only per element).
        /// </summary>
        public AssessTrace GetTraceForParameter(int parameterIndex)
        {
            if (_parameterTraces != null && _parameterTraces.TryGetValue(parameterIndex, out var trace))
            {
                return trace;
            }

            return null;
        }

        /// <summary>
        /// Null when that element of the collection parameter carries no trace.
        /// </summary>
        public AssessTrace GetTraceForCollectionParameter(int parameterIndex, int elementIndex)
        {
            if (_collectionParameterTraces != null
                && _collectionParameterTraces.TryGetValue(parameterIndex, out var elements)
                && elements.TryGetValue(elementIndex, out var trace))
            {
                return trace;
            }

            return null;
        }
    }
}
