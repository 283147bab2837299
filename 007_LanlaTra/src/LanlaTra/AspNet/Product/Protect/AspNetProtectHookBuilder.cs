/*
 * Maps protect hook rules to ASP.NET handlers. No rule gets a method-enter handler, and only the
 * HttpRequest files parsing rule gets a leave handler, built from the injected protect manager and
 * thread data container.
 */
using LanlaTra.Instrumentation.Policy.Protect;
using LanlaTra.AspNet.Instrumentation.Actions;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.MethodEventHandlers;
using LanlaTra.AspNet.Product.Protect;

namespace LanlaTra.AspNet.Product.Protect
{
	public class AspNetProtectHookBuilder : IProtectHookBuilder
	{
		private readonly IProtectManager _protectManager;
		private readonly IThreadDataContainer _threadDataContainer;

		public AspNetProtectHookBuilder(IProtectManager protectManager, IThreadDataContainer threadDataContainer)
		{
			_protectManager = protectManager;
			_threadDataContainer = threadDataContainer;
		}

		public IMethodEnter GetMethodEnterHandlerForRule(ProtectHookMethodRule rule)
		{
			return null;
		}

		public IProtectAfterEventHandler GetMethodLeaveHandlerForRule(ProtectHookMethodRule rule)
		{
			// Rule names are matched exactly. Each matching call builds a new handler, and any
			// other name yields null, meaning no leave hook.
			switch (rule.Name)
			{
				case "httprequest-files-parsing-aspnet":
					return new HttpRequestFilesEventHandler(_protectManager, _threadDataContainer);
				default:
					return null;
			}
		}
	}
}
