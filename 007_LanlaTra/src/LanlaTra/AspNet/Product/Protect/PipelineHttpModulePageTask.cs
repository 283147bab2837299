/*
 * When the pipeline's current handler is a Web Forms Page and a protect context exists, stores
 * that page under the "system.web.ui.page" metadata key, which
 * UntrustedDeserializationProtectedViewExclusion reads back.
 */
using LanlaTra.AspNet.Framework;
using LanlaTra.AspNet.Framework.Pipeline;
using System.Web.UI;

namespace LanlaTra.AspNet.Product.Protect
{
	public class PipelineHttpModulePageTask : IPipelineHttpModuleTask
	{
		public void Execute(object handler, IThreadDataContainer threadDataContainer)
		{
			if (handler is Page page)
			{
				var protectCtx = threadDataContainer.ThreadData.ProtectContext;
				if (protectCtx == null) return;

				protectCtx.AddOrUpdateMetadata("system.web.ui.page", page);
			}
		}
	}
}
