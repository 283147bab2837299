/*
 * Gives atomic, increasing ids; the field starts at 1, so the first id returned is 2.
 */
namespace LanlaTra.Product.Assess
{
    using System.Threading;

    public class EventIdProvider : IEventIdProvider
    {
        private long _eventId = 1L;

        public long GetNewEventId()
        {
            return Interlocked.Increment(ref _eventId);
        }
    }
}
