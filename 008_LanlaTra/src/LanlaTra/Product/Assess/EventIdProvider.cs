/*
 * Hands out ids atomically across threads; since the counter starts at 1, the first id is 2.
 */
using System.Threading;

namespace LanlaTra.Product.Assess
{
    public class EventIdProvider : IEventIdProvider
    {
        private long _eventId = 1;

        public long GetNewEventId()
        {
            return Interlocked.Increment(ref _eventId);
        }
    }
}
