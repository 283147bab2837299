using DalteNo.Utilities;
using LanlaTra.DataFlow;
using LanlaTra.Plugins.Rasp;
using System;

namespace LanlaTra.Sensors.Rasp.Rules.Pathtraversal
{
    /// <summary>
    /// Hook on single-path file opens; calls with no arguments report nothing.
    /// </summary>
    public class FileOpenEnter : MethodEventHandlers.IMethodEnter
    {
        public void Enter(ref DataFlowContext context)
        {
            // If there are any parameters, the first one is the file path.
            if (context.ParamArray?.Length > 0)
            {
                // A null first argument throws here.
                RaspManager.Instance.OnFileHandleOpened(context.ParamArray[0].ToString());
            }
        }
    }
}
