/*
 * Hooks XmlTextReaderImpl reading and external entity or subset loading, in sync and async forms.
 * Each start hook is paired with an end hook flagged scopeEnd.
 */
using System.Collections.Generic;

namespace LanlaTra.Policy.Protect.Signatures
{
    public class XxeSignatureSet: IProtectSignatureSet
    {
        public IEnumerable<ProtectRule> GetSignatures()
        {
            yield return new ProtectHookMethodRule("xxe-read","System.Boolean System.Xml.XmlTextReaderImpl.Read()");
            yield return new ProtectHookMethodRule("xxe-dtd-start","void System.Xml.XmlTextReaderImpl.PushExternalEntityOrSubset(System.String,System.String,System.Uri,System.String)");
            // scopeEnd marks this hook as closing the scope that the start hook opens.
            yield return new ProtectHookMethodRule("xxe-dtd-end","System.Boolean System.Xml.XmlTextReaderImpl.PushExternalEntity(System.Xml.IDtdEntityInfo)", scopeEnd: true );
            //async variations
            yield return new ProtectHookMethodRule("xxe-dtd-start","System.Threading.Tasks.Task System.Xml.XmlTextReaderImpl.PushExternalEntityOrSubsetAsync(System.String,System.String,System.Uri,System.String)");
            // The async end uses its own rule name, while the async start reuses "xxe-dtd-start".
            yield return new ProtectHookMethodRule("xxe-dtd-end-async","System.Threading.Tasks.Task<System.Boolean> System.Xml.XmlTextReaderImpl.PushExternalEntityAsync(System.Xml.IDtdEntityInfo)", scopeEnd: true );
        }
    }
}
