/*
 * Lets a developer pause startup until a debugger attaches, switched on by an environment
 * variable. WaitForAttach reads ShouldWaitForDebugger, prints a banner with the process id, then
 * polls Debugger.IsAttached until it turns true.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace LanlaTra.Utilities
{
    public class DebuggerHelper
    {
        private const string DebugEnvironmentVariable = "TELRARIO_WAIT_FOR_DEBUGGER";

        public bool IsAttached => Debugger.IsAttached;

        public bool ShouldWaitForDebugger
        {
            get
            {
                var value = Environment.GetEnvironmentVariable(DebugEnvironmentVariable);

                // The accepted values are true, 1 and yes in any letter case; an unset variable
                // (null) or any other value means no waiting.
                if (String.Equals(value, "true", StringComparison.OrdinalIgnoreCase))
                    return true;

                if (String.Equals(value, "1", StringComparison.OrdinalIgnoreCase))
                    return true;

                if (String.Equals(value, "yes", StringComparison.OrdinalIgnoreCase))
                    return true;

                return false;
            }
        }

        public void WaitForAttach()
        {
            if (ShouldWaitForDebugger)
            {
                var separator = "**********************************************************";

                Console.WriteLine();
                Console.WriteLine(separator);
                Console.WriteLine();
                Console.WriteLine($"{DebugEnvironmentVariable} is true, waiting for the debugger to attach.");
                // The process id is printed so the developer knows which process to attach to.
                Console.WriteLine($"My PID is '{Process.GetCurrentProcess().Id}'.");
                Console.WriteLine();
                Console.WriteLine(separator);

                // There is no timeout: the loop checks every 10 ms and blocks the calling thread
                // until a debugger is attached.
                while (!IsAttached)
                {
                    Thread.Sleep(10);
                }

                Console.WriteLine();
                Console.WriteLine(separator);
                Console.WriteLine();
                Console.WriteLine("A debugger was attached, continuing execution.");

                Console.WriteLine();
                Console.WriteLine(separator);
                Console.WriteLine();
            }
        }
    }
}
