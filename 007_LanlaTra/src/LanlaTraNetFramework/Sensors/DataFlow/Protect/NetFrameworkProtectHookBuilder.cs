/*
 * Chooses Protect handlers for a rule by its name, giving each handler the protect manager and
 * request context passed to the constructor. No rule gets a method-enter handler, because that
 * method returns null for every rule.
 */
using System.Collections.Concurrent;
using DalteNo.Policy.Protect;
using LanlaTra.Protect;
using LanlaTra.Protect.MethodEventHandlers;
using LanlaTra.Sensors.Model;

namespace LanlaTraNetFramework.Sensors.DataFlow.Protect
{
    public class NetFrameworkProtectHookBuilder : IProtectHookBuilder
    {
        private readonly IProtectManager protectManager;
        private readonly IRequestContext requestContext;
        public NetFrameworkProtectHookBuilder(IProtectManager protectManager, IRequestContext requestContext)
        {
            this.protectManager = protectManager;
            this.requestContext = requestContext;
        }

        public IMethodEnter GetMethodEnterHandlerForRule(ProtectRule rule)
        {
            return null;
        }

        public IProtectAfterEventHandler GetMethodLeaveHandlerForRule(ProtectRule rule)
        {
            switch (rule.Name)
            {
                case "web-api-file-upload":
                    return new FileUploadReturnsFileNameHandler(protectManager, requestContext);
                case "api-body-parsing-web-api":
                case "api-body-parsing-wcf":
                case "api-body-parsing-asmx":
                    // The three body-parsing rules share one handler type and are told apart by
                    // the rule's Source.
                    return new BodyParsingEventHandler(protectManager, rule.Source, requestContext);
                default:
                    // Rule names not listed above get no leave handler, so callers receive null.
                    return null;
            }
        }
    }
}
