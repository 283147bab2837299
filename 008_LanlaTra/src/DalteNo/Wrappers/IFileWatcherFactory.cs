/*
 * Factory creating new IFileWatcherWrap instances through Create.
 */
namespace DalteNo.Wrappers
{
    public interface IFileWatcherFactory
    {
        IFileWatcherWrap Create();
    }
}
