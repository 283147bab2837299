/*
 * Disposable process wrapper giving the id, name, wrapped main module and module list, plus both a
 * raw Handle and a SafeProcessHandle.
 */
using System;
using Microsoft.Win32.SafeHandles;

namespace DalteNo.Wrappers
{
    public interface IProcessInfo : IDisposable
    {
        int Id { get; }
       
        string ProcessName { get; }

        IProcessModuleWrap MainModule { get; }
        IProcessModuleCollectionWrap Modules { get; }

        IntPtr Handle { get; }

        SafeProcessHandle SafeHandle { get; }
    }
}
