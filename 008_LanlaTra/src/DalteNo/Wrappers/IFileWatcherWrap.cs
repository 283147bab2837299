/*
 * Disposable watcher wrapper: set Path, Filter and NotifyFilter, then set EnableRaisingEvents to
 * receive Changed.
 */
using System;
using System.IO;

namespace DalteNo.Wrappers
{
    public interface IFileWatcherWrap : IDisposable
    {
        bool EnableRaisingEvents { get; set; }

        string Filter { get; set; }

        NotifyFilters NotifyFilter { get; set; }

        string Path { get; set; }

        event FileSystemEventHandler Changed;
    }
}
