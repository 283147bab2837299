/*
 * Pipe message kinds; Unknown is 0 and RequestChildDirectories is 10.
 */
namespace DalteNo.SensorsMessages
{
    public enum PipeMessageType : int
    {
        Unknown = 0,
        RequestChildDirectories = 10
    }
}
