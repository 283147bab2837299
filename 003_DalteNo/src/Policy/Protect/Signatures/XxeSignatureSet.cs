/*
 * Lists protect rules on XmlTextReaderImpl for reading and for pushing external entities or DTD
 * subsets, in both synchronous and asynchronous forms.
 */
using System.Collections.Generic;

namespace DalteNo.Policy.Protect.Signatures
{
    public class XxeSignatureSet : IProtectSignatureSet
    {
        public IEnumerable<ProtectRule> GetSignatures()
        {
            yield return new ProtectRule("xxe-read", "System.Boolean System.Xml.XmlTextReaderImpl.Read()");

            yield return new ProtectRule("xxe-dtd-start", "void System.Xml.XmlTextReaderImpl.PushExternalEntityOrSubset(System.String,System.String,System.Uri,System.String)");
            // The end-of-entity rules hook after the call, while the start rules hook before it.
            yield return new ProtectRule("xxe-dtd-end", "System.Boolean System.Xml.XmlTextReaderImpl.PushExternalEntity(System.Xml.IDtdEntityInfo)", hookAfter: true);
            // The PushExternalEntity overload taking a SchemaEntity and an Int32 gets a separate
            // rule name from the IDtdEntityInfo overload.
            yield return new ProtectRule("xxe-dtd-clr2", "System.Boolean System.Xml.XmlTextReaderImpl.PushExternalEntity(System.Xml.Schema.SchemaEntity,System.Int32)");

            // The async start method reuses the name xxe-dtd-start, so both start methods report
            // under one rule name.
            yield return new ProtectRule("xxe-dtd-start", "System.Threading.Tasks.Task System.Xml.XmlTextReaderImpl.PushExternalEntityOrSubsetAsync(System.String,System.String,System.Uri,System.String)");
            yield return new ProtectRule("xxe-dtd-end-async", "System.Threading.Tasks.Task<System.Boolean> System.Xml.XmlTextReaderImpl.PushExternalEntityAsync(System.Xml.IDtdEntityInfo)", hookAfter: true);
        }
    }
}
