namespace DalteNo.Wrappers
{
    public interface IStopwatchFactory
    {
        IStopwatch StartNew();
    }
}
