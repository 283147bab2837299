/*
 * Decides whether a deserialization event is excluded by inspecting the Page that
 * PipelineHttpModulePageTask stored in protect metadata. The event is excluded only when that page
 * has view state MAC enabled and reports encrypted view state. The type and deserializer names are
 * never consulted.
 */
using System.Reflection;
using System.Web.UI;
using LanlaTra.AspNet.Framework;
using LanlaTra.Product.Protect.Rules.Deserialization;

namespace LanlaTra.AspNet.Product.Protect
{
	public class UntrustedDeserializationProtectedViewExclusion : IContextExclusion
	{
		public bool IsExcluded(string typeName, string deserializerName, IThreadDataContainer threadDataContainer)
		{			
			var protectCtx = threadDataContainer.ThreadData.ProtectContext;
			if (protectCtx != null)
			{
				if (protectCtx.TryGetMetadata("system.web.ui.page", out var handlerObj) && handlerObj is Page page)
				{ 
					return page.EnableViewStateMac && ContainsEncryptedViewState(page);
				}
			}

			return false;
		}

		private bool ContainsEncryptedViewState(Page page)
		{
			// The flag is a non-public instance property read through reflection. If the property
			// is absent or its getter doesn't return bool, the method answers false and nothing is
			// excluded.
			var containsEncryptedViewState =
				typeof(Page).GetProperty("ContainsEncryptedViewState", BindingFlags.Instance | BindingFlags.NonPublic);
			var getter = containsEncryptedViewState?.GetGetMethod(true);
			if (getter?.ReturnType == typeof(bool))
			{
				return (bool) getter.Invoke(page, new object[] { });
			}

			return false;
		}
	}
}
