/*
 * Passes the entered instance and its argument array unchanged to RaspManager.OnDtdParseStartClr2
 * each time the hooked method is entered.
 */
using DalteNo.Utilities;
using LanlaTra.DataFlow;
using LanlaTra.Plugins.Rasp;
using System;

namespace LanlaTra.Sensors.Rasp.Rules.Xxe
{
    public class XxeDtdClr2Enter : MethodEventHandlers.IMethodEnter
    {
        public void Enter(ref DataFlowContext context)
        {
            RaspManager.Instance.OnDtdParseStartClr2(context.ThisObject, context.ParamArray);
        }
    }
}
