/*
 * Temporarily turns off WOW64 file system redirection for 32-bit processes on Windows and turns it
 * back on when the returned object is disposed. SuppressRedirection builds a Wow64Redirection
 * holding the current thread id, calls Enable at once and hands it back. Dispose calls Restore,
 * which reverts with the value saved by Enable. On other platforms, or when the native call fails
 * or throws, nothing is changed and the problem is only logged; Restore then does nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using DalteNo.Logs;
using DalteNo.Utilities;
using NLog;

namespace LanlaTra.AspNet.Utilities
{
    public class Wow64RedirectionHelper : IWow64RedirectionHelper
    {
        private readonly IRuntimeUtil _runtimeUtil;

        public Wow64RedirectionHelper(IRuntimeUtil runtimeUtil)
        {
            _runtimeUtil = runtimeUtil;
        }

        public IDisposable SuppressRedirection()
        {
            // The thread id is used only in log messages.
            var redirectionSuppressor = new Wow64Redirection(Thread.CurrentThread.ManagedThreadId, _runtimeUtil);
            redirectionSuppressor.Enable();
            return redirectionSuppressor;
        }

        private class Wow64Redirection : IDisposable
        {
            private static readonly ILogger Logger = NLogManager.CreateLogger("Wow64Redirection");

            private readonly int _owningThreadId;
            private readonly IRuntimeUtil _runtimeUtil;

            /// <summary>
            /// Filled by the disable call through ref and handed back to the revert call; it is
            /// only meaningful while _active is true.
            /// </summary>
            private IntPtr _oldValue;
            /// <summary>
            /// True only between a successful disable and the next Restore.
            /// </summary>
            private bool _active;
            
            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool Wow64DisableWow64FsRedirection(ref IntPtr oldValue);

            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool Wow64RevertWow64FsRedirection(IntPtr oldValue);

            [DllImport("kernel32")]
            private static extern uint GetLastError();

            public Wow64Redirection(int owningThreadId, IRuntimeUtil runtimeUtil)
            {
                _owningThreadId = owningThreadId;
                _runtimeUtil = runtimeUtil;
            }

            public void Enable()
            {
                // The native call is made only on Windows for X86 or Arm processes; X64 and Arm64
                // processes, and other operating systems, take the trace branch.
                if (_runtimeUtil.OsWindows && _runtimeUtil.ProcessArchitecture is Architecture.X86 or Architecture.Arm)
                {
                    try
                    {
                        var succeeded = Wow64DisableWow64FsRedirection(ref _oldValue);
                        if (!succeeded)
                        {
                            var errorCode = GetLastError();
                            Logger.Warn($"Could not disable WOW64 redirection, API returned error code {errorCode}.");
                        }
                        else
                        {
                            Logger.Debug("A 32-bit environment was detected and WOW64 redirection was successfully suppressed on thread {0}.", _owningThreadId);
                        }

                        // Recording the outcome keeps Restore from reverting when nothing was
                        // disabled.
                        _active = succeeded;
                    }
                    catch (Exception e)
                    {
                        // An exception leaves _active false, so the later Dispose does nothing.
                        Logger.Warn(e, "Could not disable WOW64 redirection, API returned an exception.");
                    }
                }
                else
                {
                    Logger.Trace("Suppressing WOW64 redirection is not required on this platform.");
                }
            }

            public void Restore()
            {
                if (_active)
                {
                    try
                    {
                        var succeeded = Wow64RevertWow64FsRedirection(_oldValue);
                        if (!succeeded)
                        {
                            var errorCode = GetLastError();
                            Logger.Warn($"Could not restore WOW64 redirection, API returned error code {errorCode}.");
                        }
                        else
                        {
                            Logger.Debug("WOW64 redirection was successfully restored on thread {0}.", _owningThreadId);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Warn(e, "Could not restore WOW64 redirection, API returned an exception.");
                    }

                    // Cleared even when the revert fails, so a second Dispose does not try again.
                    _active = false;
                }
                else
                {
                    Logger.Trace("Suppressing WOW64 redirection restore, redirection settings were not modified.");
                }
            }

            public void Dispose()
            {
                // Lets a using block restore redirection when it ends.
                Restore();
            }
        }
    }
}
