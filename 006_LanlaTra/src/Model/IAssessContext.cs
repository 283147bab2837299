namespace LanlaTra.Model
{
    public interface IAssessContext
    {
        /// <summary>
        /// The main hashtable mapping objects to traces.
        /// </summary>
        TraceMap TraceMap { get; }

        /// <summary>
        /// A potential plugin may want to know when the sensors are performing propagation,
        /// this property indicates if instrumentation method propagation is underway.
        /// </summary>
        bool IsInsidePropagatorScope { get; set; }

        /// <summary>
        /// Event ids are long and issued by the context so each new event gets its own id.
        /// </summary>
        long GetNewEventId();
    }
}
