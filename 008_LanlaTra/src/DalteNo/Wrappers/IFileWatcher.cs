using System;
using System.IO;

namespace DalteNo.Wrappers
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
