/*
 * Factory whose StartNew returns a stopwatch wrapper, mirroring Stopwatch.StartNew.
 */
namespace DalteNo.Wrappers
{
    public interface IStopwatchWrapFactory
    {
        IStopwatchWrap StartNew();
    }
}
