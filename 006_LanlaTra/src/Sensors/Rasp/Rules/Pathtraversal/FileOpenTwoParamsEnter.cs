/*
 * When the entered method has at least two arguments, reports the string forms of the first and
 * second arguments to RaspManager as opened file paths. With fewer arguments nothing is reported.
 */
using DalteNo.Utilities;
using LanlaTra.DataFlow;
using LanlaTra.Plugins.Rasp;
using System;

namespace LanlaTra.Sensors.Rasp.Rules.Pathtraversal
{
    public class FileOpenTwoParamsEnter : MethodEventHandlers.IMethodEnter
    {
        public void Enter(ref DataFlowContext context)
        {
            if (context.ParamArray?.Length > 1)
            {
                RaspManager.Instance.OnFileHandleOpened(context.ParamArray[0].ToString());
                RaspManager.Instance.OnFileHandleOpened(context.ParamArray[1].ToString());
            }
        }
    }
}
