using LanlaTra.Model.Trace;

namespace LanlaTra.Sensors.Model
{
    /// <summary>
    /// A mapping for matching objects with trace state.
    /// </summary>
    public interface ITraceMap
    {
        /// <summary>
        /// Add a new object to the trace state.
        /// </summary>
        /// <param name="key">
        /// The object to add to the trace state.
        /// </param>
        /// <param name="trace">
        /// The trace state to be applied to the given object.
        /// </param>
        void Add(object key, AssessTrace trace);

        /// <summary>
        /// Set the trace state for the object. If it already exists modify the
        /// existing value, otherwise add it to the map.
        /// </summary>
        /// <param name="key">
        /// The object to update or add to the trace state.
        /// </param>
        /// <param name="trace">
        /// The new trace state to be applied.
        /// </param>
        void AddOrReplace(object key, AssessTrace trace);

        /// <summary>
        /// Check if the given object already has an associated trace state
        /// in the map.
        /// </summary>
        /// <param name="key">
        /// The object to query for.
        /// </param>
        /// <returns>
        /// True, if the object has an associated trace state. False, otherwise.
        /// </returns>
        bool IsTracked(object key);

        /// <summary>
        /// Removes the given object from the trace state map, if it exists.
        /// </summary>
        /// <param name="key">
        /// The object to remove from the trace state map.
        /// </param>
        /// <returns>
        /// True, if it was successfully removed. False, otherwise.
        /// </returns>
        bool Remove(object key);

        /// <summary>
        /// Attempts to look up the corresponding trace state for the given
        /// object.
        /// </summary>
        /// <remarks>
        /// The parameter <paramref name="trace"/> must be initialized so
        /// that we can properly access it in the unsafe lock-free map
        /// implementation.
        /// </remarks>
        /// <param name="key">
        /// The object to look up.
        /// </param>
        /// <param name="trace">
        /// The resulting trace state or null if the value is not found.
        /// </param>
        /// <returns>
        /// True, if the corresponding trace state is found. False, otherwise.
        /// </returns>
        bool TryGetValue(object key, out AssessTrace trace);
    }
}
