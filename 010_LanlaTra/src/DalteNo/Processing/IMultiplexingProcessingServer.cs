/*
 * Processing server that also reports how many instances it runs, as an unsigned count.
 */
namespace DalteNo.Processing
{
    public interface IMultiplexingProcessingServer : IProcessingServer
    {
        uint Instances { get; }
    }
}
