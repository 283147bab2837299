/*
 * Hooks internal XmlTextReaderImpl methods around external entity handling: each Read call, the
 * push of an external entity or DTD subset, and the push of a single external entity, in sync and
 * async forms.
 */
using System.Collections.Generic;

namespace LanlaTra.Policy.Protect.Signatures
{
    public class XxeSignatureSet  : IProtectSignatureSet
    {
        public IEnumerable<ProtectRule> GetSignatures()
        {
            yield return new ProtectHookMethodRule("xxe-read", "System.Boolean System.Xml.XmlTextReaderImpl.Read()", optional: false);
            yield return new ProtectHookMethodRule("xxe-dtd-start", "void System.Xml.XmlTextReaderImpl.PushExternalEntityOrSubset(System.String,System.String,System.Uri,System.String)", optional: false);
            // Only the end hooks are marked optional: true. The sync and async start hooks share
            // the xxe-dtd-start key, while the end hooks use separate keys.
            yield return new ProtectHookMethodRule("xxe-dtd-end", "System.Boolean System.Xml.XmlTextReaderImpl.PushExternalEntity(System.Xml.IDtdEntityInfo)", optional: true);
            yield return new ProtectHookMethodRule("xxe-dtd-start", "System.Threading.Tasks.Task System.Xml.XmlTextReaderImpl.PushExternalEntityOrSubsetAsync(System.String,System.String,System.Uri,System.String)", optional: false);
            yield return new ProtectHookMethodRule("xxe-dtd-end-async", "System.Threading.Tasks.Task<System.Boolean> System.Xml.XmlTextReaderImpl.PushExternalEntityAsync(System.Xml.IDtdEntityInfo)", optional: true);
        }
    }
    
}
