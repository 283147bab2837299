/*
 * Hook that runs on entry to a Process start. It reads the instance's StartInfo and passes the
 * file name and arguments to the RASP manager for command-injection checks.
 */
using System.Security;
using LanlaTra.Sensors.Rasp.MethodEventHandlers;
using LanlaTra.DataFlow;
using LanlaTra.Plugins.Rasp;
using System.Diagnostics;

namespace LanlaTra.Rasp.Rules.CmdInjection
{
    public class ProcessStartEnter : IMethodEnter
    {
        [SecuritySafeCritical]
        public void Enter(ref DataFlowContext context)
        {
            // Calls on any receiver that is not a Process are ignored.
            if (context.ThisObject is Process p)
            {
                ProcessStartInfo info = p.StartInfo;
                
                if (info != null)
                {
                    RaspManager.Instance.OnCommandExecuted(info.FileName, info.Arguments);
                }
            }
        }
    }
}
