using System;
using System.Diagnostics;
using System.Threading;

namespace LanlaTra.Utilities
{
    /// <summary>
    /// Contains logic to perform actions around Debug variables.
    /// </summary>
    public class DebuggerHelper
    {
        private const string TelrarioDebugVariable = "TELRARIO_WAIT_FOR_DEBUGGER";

        /// <summary>
        /// True if the debugger is attached.
        /// </summary>
        public bool IsAttached => Debugger.IsAttached;

        /// <summary>
        /// True if the debuggers should wait for debugger.
        /// </summary>
        public bool ShouldWaitForDebugger
        {
            get
            {
                var variable = Environment.GetEnvironmentVariable(TelrarioDebugVariable);
                // Accepts "true", "1" or "yes" in any case. An unset variable is null, which
                // matches none of them, so there is no waiting.
                if (string.Equals(variable, "true", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(variable, "1", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                return string.Equals(variable, "yes", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// If the environment variable, TELRARIO_WAIT_FOR_DEBUGGER is true, 
        /// the process will wait for the debugger and will continue after the debugger is attached.
        /// 
        /// If there is no environment variable set, then there will be no waiting.
        /// </summary>
        public void WaitForAttach()
        {
            if (!ShouldWaitForDebugger) return;
            
            Console.WriteLine();
            Console.WriteLine("**********************************************************");
            Console.WriteLine();
            // The PID is printed so the right process can be picked when attaching the debugger.
            Console.WriteLine($"{TelrarioDebugVariable} is true, waiting for the debugger to attach.");
            Console.WriteLine($"My PID is '{Process.GetCurrentProcess().Id}'.");
            Console.WriteLine();
            Console.WriteLine("**********************************************************");

            // Polls every 10 ms with no timeout. The thread blocks until a debugger attaches.
            while (!IsAttached)
            {
                // hang
                Thread.Sleep(10);
            }

            Console.WriteLine();
            Console.WriteLine("**********************************************************");
            Console.WriteLine();
            Console.WriteLine("A debugger was attached, continuing execution.");
            Console.WriteLine();
            Console.WriteLine("**********************************************************");
            Console.WriteLine();
        }
    }
}
