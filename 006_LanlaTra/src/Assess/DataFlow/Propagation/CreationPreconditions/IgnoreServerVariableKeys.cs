using DalteNo.Logs;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using NLog;
using System.Collections.Generic;

namespace LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions
{
    /*
     * Desc: Server Variables from here: https://msdn.microsoft.com/en-us/library/ms524602(v=vs.90).aspx
            User input variables can be provided through query strings and this information is then forwarded to Server Variables.
            Developers typically use the value so we protect the value of Server Variables but exclude the names.
            We can ignore the name of the Server Variable if its a value type.
    */

    public class IgnoreServerVariableKeys : IBeforeCreateTraceCondition
    {
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
        {
            // Every trace whose first previous trace started as a server variable value is
            // cancelled, whatever the target; this assumes it is only attached to methods that
            // return a variable's name.
            var cancel = previousTraces[0].TopEvent.InputOriginSourceType == InputOriginSourceType.SERVER_VARIABLE_VALUE;
            return cancel;
        }
    }
}
