/*
 * Shared pipe name and a buffer size of 512 for named pipe messages.
 */
namespace DalteNo.SensorsMessages
{
    public static class NamedPipeConstants
    {
        public const string PipeName = "TelrarioNamedPipe_637EA7BA";
        public const int BufferSize = 512;
    }
}
