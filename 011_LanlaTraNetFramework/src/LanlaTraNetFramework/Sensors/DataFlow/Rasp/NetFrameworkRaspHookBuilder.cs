/*
 * Maps RASP rules to the handlers run around a hooked method. No rule gets an enter handler, and
 * leave handlers are picked by rule name and given the agent's request context so their events
 * attach to the current request.
 */
using LanlaTra.Sensors.Rasp.MethodEventHandlers;
using DalteNo.Policy.Rasp;
using LanlaTra.Model;
using LanlaTra.Sensors.Rasp;
using LanlaTra.Sensors.Rasp.Rules;

namespace LanlaTraNetFramework.Sensors.DataFlow.Rasp
{
    public class NetFrameworkRaspHookBuilder : IRaspHookBuilder
    {
        private IAgentContext _agentContext;

        public NetFrameworkRaspHookBuilder(IAgentContext agentContext)
        {
            _agentContext = agentContext;
        }

        public IMethodEnter GetMethodEnterHandlerForRule(RaspRule rule) => null;

        public IRaspAfterEventHandler GetMethodLeaveHandlerForRule(RaspRule rule)
        {
            // Unlisted rule names yield null, meaning no leave handler. The three body-parsing
            // rules share one handler type, which also receives the rule's source.
            switch (rule.Name)
            {
                case "httprequest-files-parsing-aspnet":
                    return new HttpRequestFilesEventHandler(_agentContext.Request);

                case "api-body-parsing-web-api":
                case "api-body-parsing-wcf":
                case "api-body-parsing-asmx":
                    return new BodyParsingEventHandler(rule.Source, _agentContext.Request);

                default:
                    return null;
            }
        }
    }
}
