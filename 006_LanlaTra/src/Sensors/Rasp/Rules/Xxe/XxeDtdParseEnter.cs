/*
 * Passes the entered instance and its argument array unchanged to RaspManager.OnDtdParseStart
 * whenever the hooked method is entered.
 */
using DalteNo.Utilities;
using LanlaTra.DataFlow;
using LanlaTra.Plugins.Rasp;
using System;

namespace LanlaTra.Sensors.Rasp.Rules.Xxe
{
    public class XxeDtdParseEnter : MethodEventHandlers.IMethodEnter
    {
        public void Enter(ref DataFlowContext context)
        {
            RaspManager.Instance.OnDtdParseStart(context.ThisObject, context.ParamArray);
        }
    }
}
