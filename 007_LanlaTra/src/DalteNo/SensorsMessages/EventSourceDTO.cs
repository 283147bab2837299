/*
 * Pairs an event source's type with its name.
 */
namespace DalteNo.SensorsMessages
{
    public class EventSourceDTO
    {
        public EventSourceType SourceType { get; set; }
        public string SourceName { get; set; }
    }
}
