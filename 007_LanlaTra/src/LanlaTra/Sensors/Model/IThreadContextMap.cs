#nullable enable
namespace LanlaTra.Sensors.Model
{
    /// <summary>
    /// Maps an arbitrary key object to its ThreadContext.
    /// </summary>
    public interface IThreadContextMap
    {
        /// <summary>
        /// Replaces any entry already stored under the same key.
        /// </summary>
        void AddOrReplace(object key, ThreadContext thread);

        bool Remove(object key);

        bool TryGetValue(object key, out ThreadContext thread);
    }
}
