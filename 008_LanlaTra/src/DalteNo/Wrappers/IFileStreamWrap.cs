/*
 * Disposable file stream wrapper exposing only the underlying SafeFileHandle.
 */
using System;
using Microsoft.Win32.SafeHandles;

namespace DalteNo.Wrappers
{
    public interface IFileStreamWrap : IDisposable
    {
        SafeFileHandle SafeFileHandle { get; }
    }
}
