/*
 * Issues ids atomically; the counter starts at 1, so the first id is 2.
 */
using System.Threading;

namespace LanlaTra.Product.Assess
{
    public class EventIdProvider : IEventIdProvider
    {
        private long _eventId = 1;

        public long GetNewEventId()
            => Interlocked.Increment(ref _eventId);
    }
}
