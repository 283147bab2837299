namespace LanlaTra.Product.Assess
{
    public interface IEventIdProvider
    {
        long GetNewEventId();
    }
}
