/*
 * Where a virtual path was detected: IIS out-of-process, IIS in-process, self-hosted, or error.
 */
namespace JalveMex.Framework
{
    public enum VirtualPathDetectionSource
    {
        IisOutOfProcess,
        IisInProcess,
        SelfHosted,
        Error
    }
}
