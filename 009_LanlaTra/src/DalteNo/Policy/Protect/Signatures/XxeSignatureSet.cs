using System.Collections.Generic;

namespace DalteNo.Policy.Protect.Signatures
{
    /// <summary>
    /// XXE protect signature list
    /// </summary>
    public class XxeSignatureSet : IProtectSignatureSet
    {
        /// <summary>
        /// Method to return the signatures from this set.
        /// </summary>
        /// <returns>An enumeration of the protect signatures in this set.</returns>
        public IEnumerable<ProtectRule> GetSignatures()
        {
            // Exploit XML hjack
            yield return new ProtectRule("xxe-read", "System.Boolean System.Xml.XmlTextReaderImpl.Read()", true, false, null, false);

            // DTD Inclusion hijack
            yield return new ProtectRule("xxe-dtd-start", "void System.Xml.XmlTextReaderImpl.PushExternalEntityOrSubset(System.String,System.String,System.Uri,System.String)", true, false, null, false);
            // Unlike the neighbouring entries, the fourth constructor argument is true here and on
            // the async counterpart below, so these two rules are configured differently from the
            // rest of the set.
            yield return new ProtectRule("xxe-dtd-end", "System.Boolean System.Xml.XmlTextReaderImpl.PushExternalEntity(System.Xml.IDtdEntityInfo)", true, true, null, false);
            // The repeated "xxe-dtd-start" name below groups the sync and async entry points under
            // one rule name, while the end hooks keep distinct names.
            yield return new ProtectRule("xxe-dtd-clr2", "System.Boolean System.Xml.XmlTextReaderImpl.PushExternalEntity(System.Xml.Schema.SchemaEntity,System.Int32)", true, false, null, false);

            // DTD Inclusion (4.0)
            yield return new ProtectRule("xxe-dtd-start", "System.Threading.Tasks.Task System.Xml.XmlTextReaderImpl.PushExternalEntityOrSubsetAsync(System.String,System.String,System.Uri,System.String)", true, false, null, false);
            // Same entity push as the synchronous rule above, but the method returns a Task of
            // bool, so it needs its own signature string to match.
            yield return new ProtectRule("xxe-dtd-end-async", "System.Threading.Tasks.Task<System.Boolean> System.Xml.XmlTextReaderImpl.PushExternalEntityAsync(System.Xml.IDtdEntityInfo)", true, true, null, false);
        }
    }
}
