using System.Diagnostics;
using System.Security;
using LanlaTra.Sensors.Rasp.MethodEventHandlers;
using LanlaTra.DataFlow;
using LanlaTra.Plugins.Rasp;

namespace LanlaTra.Sensors.Rasp.Rules.Cmdinjection
{
    public class ProcessStartEnter : IMethodEnter
    {
        /// <summary>
        /// Method called before the command.  Gather the pieces together and send it down for evaluation.
        /// </summary>
        /// <param name="context">This gets invoked before the expression is constructed, so it only gets "this", the process that we will use to start.</param>
        [SecuritySafeCritical]
        public void Enter(ref DataFlowContext context)
        {
            // Only a Process instance carries the StartInfo to inspect; any other receiver is
            // ignored so the hook never throws into the host call.
            Process process = context.ThisObject as Process;
            if (process != null)
            {
                ProcessStartInfo info = process.StartInfo;
                if (info != null)
                {
                    // FileName and Arguments are passed separately; the rule joins them into one
                    // command line before searching for user input.
                    RaspManager.Instance.OnCommandExecuted(info.FileName, info.Arguments);
                }
            }
        }
    }
}
