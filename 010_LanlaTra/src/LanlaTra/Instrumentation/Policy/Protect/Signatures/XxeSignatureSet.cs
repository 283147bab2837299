/*
 * Lists protect hooks on System.Xml.XmlTextReaderImpl covering reads and external entity or subset
 * pushes. The GetSignatures iterator returns them lazily in a fixed order.
 */
using System.Collections.Generic;

namespace LanlaTra.Instrumentation.Policy.Protect.Signatures
{
    public class XxeSignatureSet : IProtectSignatureSet
    {
        public IEnumerable<ProtectRule> GetSignatures()
        {
            yield return new ProtectHookMethodRule(
                name: "xxe-read",
                sig:
                    "System.Boolean System.Xml.XmlTextReaderImpl.Read()",
                protectTransform: ProtectTransform.ProtectCodeTransform);

            // The sync and async start hooks share the name xxe-dtd-start, while the two end hooks
            // have distinct names.
            yield return new ProtectHookMethodRule(
                name: "xxe-dtd-start",
                sig: "void System.Xml.XmlTextReaderImpl.PushExternalEntityOrSubset(System.String,System.String,System.Uri,System.String)",
                protectTransform: ProtectTransform.ProtectCodeTransform);

            // Both end hooks use ProtectWithReturnCodeTransform instead of ProtectCodeTransform;
            // their targets return System.Boolean or Task<System.Boolean>, whereas the start hooks
            // return void or Task.
            yield return new ProtectHookMethodRule(
                name: "xxe-dtd-end",
                sig:
                    "System.Boolean System.Xml.XmlTextReaderImpl.PushExternalEntity(System.Xml.IDtdEntityInfo)",
                protectTransform: ProtectTransform.ProtectWithReturnCodeTransform);

            yield return new ProtectHookMethodRule(
                name: "xxe-dtd-start",
                sig: "System.Threading.Tasks.Task System.Xml.XmlTextReaderImpl.PushExternalEntityOrSubsetAsync(System.String,System.String,System.Uri,System.String)",
                protectTransform: ProtectTransform.ProtectCodeTransform);

            // The async signature writes its generic return type as Task<System.Boolean> with
            // angle brackets.
            yield return new ProtectHookMethodRule(
                name: "xxe-dtd-end-async",
                sig: "System.Threading.Tasks.Task<System.Boolean> System.Xml.XmlTextReaderImpl.PushExternalEntityAsync(System.Xml.IDtdEntityInfo)",
                protectTransform: ProtectTransform.ProtectWithReturnCodeTransform);
        }
    }
}
