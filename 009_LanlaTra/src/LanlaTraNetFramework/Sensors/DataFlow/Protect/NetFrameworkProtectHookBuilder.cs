/*
 * Maps protect rules to hook handlers for .NET Framework. It supplies no method-entry handlers at
 * all. Method-exit handlers are chosen by rule name, and each one is created new with the manager
 * and request context passed to the constructor.
 */
using DalteNo.Policy.Protect;
using LanlaTra.Protect;
using LanlaTra.Protect.MethodEventHandlers;
using LanlaTra.Sensors.Model;

namespace LanlaTraNetFramework.Sensors.DataFlow.Protect
{
	// to be injected in ProtectManager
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
			// Rule names must match exactly; any unlisted name gets null.
			switch (rule.Name)
			{
				case "httprequest-files-parsing-aspnet":
				{
					return new HttpRequestFilesEventHandler(protectManager, requestContext);
				}
				case "web-api-file-upload":
				{
					return new FileUploadReturnsFileNameHandler(protectManager, requestContext);
				}
				case "api-body-parsing-web-api":
				case "api-body-parsing-wcf":
				case "api-body-parsing-asmx":
				{
					// Web API, WCF and ASMX body parsing share one handler type, which differs
					// only by the rule.Source passed in.
					return new BodyParsingEventHandler(protectManager, rule.Source, requestContext);
				}
				default:
				{
					return null;
				}
			}
		}
	}
}
