/*
 * Yields the XXE hook points as RaspRule objects, all on System.Xml.XmlTextReaderImpl. They cover
 * the Read call, the start and end of pushing an external entity or DTD subset, a
 * PushExternalEntity overload that takes a SchemaEntity and an Int32, and async versions of the
 * start and end pushes. The two end-of-parse rules pass raspHookAfter: true, and the others leave
 * that argument at its default.
 */
namespace DalteNo.Policy.Rasp.Signatures
{
    using System.Collections.Generic;

    using DalteNo.Policy;
    using DalteNo.Policy.Rasp;

    /// <summary>
    /// Rule signatures for XXE.
    /// </summary>
    public class XxeSignatureSet : IRaspSignatureSet
    {
        /// <summary>
        /// An iterator, so no rule is built until the caller enumerates. Each enumeration creates
        /// six new RaspRule instances in the order written.
        /// </summary>
        public IEnumerable<RaspRule> GetSignatures()
        {
            // READ EVENT
            yield return new RaspRule(
                name: RaspRuleIds.XxeXmlReadEvent,
                sig: "System.Boolean System.Xml.XmlTextReaderImpl.Read()");

            // START OF EXTERNAL DTD PARSING
            yield return new RaspRule(
                name: RaspRuleIds.XxeDtdParseStartEvent,
                sig: "void System.Xml.XmlTextReaderImpl.PushExternalEntityOrSubset(System.String,System.String,System.Uri,System.String)");

            // END OF EXTERNAL DTD PARSING
            yield return new RaspRule(
                name: RaspRuleIds.XxeDtdParseEndEvent,
                sig: "System.Boolean System.Xml.XmlTextReaderImpl.PushExternalEntity(System.Xml.IDtdEntityInfo)",
                raspHookAfter: true);

            yield return new RaspRule(
                name: RaspRuleIds.XxeClr2,
                sig: "System.Boolean System.Xml.XmlTextReaderImpl.PushExternalEntity(System.Xml.Schema.SchemaEntity,System.Int32)");

            yield return new RaspRule(
                name: RaspRuleIds.XxeDtdParseStartEventAsync,
                sig: "System.Threading.Tasks.Task System.Xml.XmlTextReaderImpl.PushExternalEntityOrSubsetAsync(System.String,System.String,System.Uri,System.String)");

            // Mirrors the synchronous end rule above, including the after flag.
            yield return new RaspRule(
                name: RaspRuleIds.XxeDtdParseEndEventAsync,
                sig: "System.Threading.Tasks.Task<System.Boolean> System.Xml.XmlTextReaderImpl.PushExternalEntityAsync(System.Xml.IDtdEntityInfo)",
                raspHookAfter: true);
        }
    }
}
