/*
 * Disposable watcher abstraction: Path, Filter and NotifyFilter select what is watched.
 * EnableRaisingEvents switches delivery of the Changed, Created and Renamed events on or off.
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
        event FileSystemEventHandler Created;
        event RenamedEventHandler Renamed;
    }
}
