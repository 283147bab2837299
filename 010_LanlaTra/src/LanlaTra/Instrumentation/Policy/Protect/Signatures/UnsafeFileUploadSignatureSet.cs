/*
 * Yields one hook rule, for the chunk-upload request handler, whose DataPointer target selects
 * parameter index 0 under the name source.
 */
using System.Collections.Generic;

namespace LanlaTra.Instrumentation.Policy.Protect.Signatures
{
	public class UnsafeFileUploadSignatureSet : IProtectSignatureSet
	{
		public IEnumerable<ProtectRule> GetSignatures()
		{
			yield return new ProtectHookMethodRule(
				"telerik-upload",
				"void Telerik.Web.UI.AsyncUploadHandler.HandleChunkUploadRequest(System.String)",
				target: new DataPointer("source", DataPointerType.Parameter, 0));
		}
	}
}
