/*
 * Mirrors the FileSystemWatcher members used: path, filter, notify filter, enabling events and the
 * Changed event, and is disposable.
 */
using System;
using System.IO;

namespace DalteNo.IO
{
    public interface IFileWatcher : IDisposable
    {
        bool EnableRaisingEvents { get; set; }
        string Filter { get; set; }
        NotifyFilters NotifyFilter { get; set; }
        string Path { get; set; }
        event FileSystemEventHandler Changed;
    }
}
