/*
 * Picks the protect handler for a rule by its name. No rule gets a method-enter handler. Only the
 * listed file-upload and body-parsing rule names get a method-leave handler, each built with the
 * protect manager and request context; unknown names return null.
 */
#region

using DalteNo.Policy.Protect;
using LanlaTra.Protect;
using LanlaTra.Protect.MethodEventHandlers;
using LanlaTra.Sensors.Model;

#endregion

namespace LanlaTraNetFramework.Sensors.DataFlow.Protect
{
    public class NetFrameworkProtectHookBuilder : IProtectHookBuilder
    {
        private readonly IProtectManager assessManager;

        private readonly IRequestContext requestContext;

        public NetFrameworkProtectHookBuilder(IProtectManager protectManager, IRequestContext requestContext)
        {
            this.assessManager = protectManager;
            this.requestContext = requestContext;
        }

        public IMethodEnter GetMethodEnterHandlerForRule(ProtectRule rule)
        {
            // Returns null for every rule.
            return null;
        }

        public IProtectAfterEventHandler GetMethodLeaveHandlerForRule(ProtectRule rule)
        {
            switch (rule.Name)
            {
                case "httprequest-files-parsing-aspnet":
                    return new HttpRequestFilesEventHandler(this.assessManager, this.requestContext);
                case "web-api-file-upload":
                    return new FileUploadReturnsFileNameHandler(this.assessManager, this.requestContext);
                // The three body-parsing rules share one handler type, which also receives
                // rule.Source.
                case "api-body-parsing-web-api":
                case "api-body-parsing-wcf":
                case "api-body-parsing-asmx":
                    return new BodyParsingEventHandler(this.assessManager, rule.Source, this.requestContext);
                default:
                    return null;
            }
        }
    }
}
