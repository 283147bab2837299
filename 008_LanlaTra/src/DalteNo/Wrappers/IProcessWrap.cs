/*
 * Process lookup abstraction that returns running process ids, the current process, or a process
 * by id.
 */
using System.Collections.Generic;

namespace DalteNo.Wrappers
{
    public interface IProcessWrap
    {
        IReadOnlyCollection<int> GetRunningProcessIds();

        IProcessInfo GetCurrentProcess();

        IProcessInfo GetProcessById(int pid);
    }
}
