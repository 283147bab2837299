/*
 * Lets a developer pause process startup until a debugger attaches. It is switched on by the
 * TELRARIO_WAIT_FOR_DEBUGGER environment variable and prints the process ID to the console so the
 * right process can be chosen.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace LanlaTra.Utilities
{
    public class DebuggerHelper
    {
        public bool IsAttached => Debugger.IsAttached;

        private const string TelrarioDebugVariable = "TELRARIO_WAIT_FOR_DEBUGGER";

        public bool ShouldWaitForDebugger
        {
            get
            {
                string env = Environment.GetEnvironmentVariable(TelrarioDebugVariable);

                // Matching ignores case: "true", "1" or "yes" enable waiting; an unset variable or
                // any other value disables it.
                return string.Equals(env, "true", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(env, "1", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(env, "yes", StringComparison.OrdinalIgnoreCase);
            }
        }

        public void WaitForAttach()
        {
            if (ShouldWaitForDebugger)
            {
                Console.WriteLine();
                Console.WriteLine("**********************************************************");
                Console.WriteLine();
                Console.WriteLine(
                    $"{TelrarioDebugVariable} is true, waiting for the debugger to attach.");
                Console.WriteLine(
                    $"My PID is '{Process.GetCurrentProcess().Id}'.");
                Console.WriteLine();
                Console.WriteLine("**********************************************************");
                // Polls every 10 ms with no timeout, so startup blocks until a debugger actually
                // attaches.
                while (!IsAttached)
                {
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
}
