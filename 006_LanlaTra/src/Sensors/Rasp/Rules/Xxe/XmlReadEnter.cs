/*
 * On each entry, passes the instance whose method was entered to RaspManager.OnXmlRead and ignores
 * the arguments.
 */
using DalteNo.Utilities;
using LanlaTra.DataFlow;
using LanlaTra.Plugins.Rasp;

namespace LanlaTra.Sensors.Rasp.Rules.Xxe
{
    public class XmlReadEnter : MethodEventHandlers.IMethodEnter
    {
        public void Enter(ref DataFlowContext context)
        {
            RaspManager.Instance.OnXmlRead(context.ThisObject);
        }
    }
}
