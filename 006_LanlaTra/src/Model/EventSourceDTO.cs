/*
 * Pairs a source type with a source name as mutable data.
 */
namespace LanlaTra.Model
{
    public class EventSourceDTO
    {
        public EventSourceType SourceType { get; set; }
        public string SourceName { get; set; }
    }
}
