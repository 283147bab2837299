/*
 * Pairs an event source kind with its name.
 */
namespace DalteNo.SensorsMessages
{
	public class EventSourceDTO
	{
		public EventSourceType SourceType { get; set; }
		public string SourceName { get; set; }
	}
}
