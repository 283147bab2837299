/*
 * Yields seven rules for type-resolution points used by deserializers. They cover Json.NET
 * binding, binary and SOAP formatter binding, XmlSerializer type models, data contracts and
 * JavaScriptSerializer type resolution. The rules differ only in id and signature; all have
 * hasAnySlot true, hasPreFilter false, no source and isNative false.
 */
namespace DalteNo.Policy.Rasp.Signatures
{
    using System.Collections.Generic;
    using DalteNo.Policy;
    using DalteNo.Policy.Rasp;

    /// <summary>
    /// A set of signatures related to RASP Untrusted Deserialization sensor.
    /// </summary>
    public class UntrustedDeserializationSignatureSet : IRaspSignatureSet
    {
        /// <summary>
        /// It returns all the signatures of this instance of the Signatures Set.
        /// </summary>
        /// <returns>The collection of signatures.</returns>
        public IEnumerable<RaspRule> GetSignatures()
        {
            // Newtonsoft.Json is only named in the signature text; this file has no using
            // directive for it and does not reference that assembly.
            yield return new RaspRule(
                ruleId: "des-json-net",
                signature: "System.Type Newtonsoft.Json.Serialization.DefaultSerializationBinder.BindToType(System.String,System.String)",
                hasAnySlot: true,
                hasPreFilter: false,
                source: null,
                isNative: false);
            // The binary and SOAP formatters each have an ObjectReader.Bind(String,String) of
            // identical shape. Only the namespace separates this rule from the "des-soap" one, so
            // the name must stay fully qualified.
            yield return new RaspRule(
                ruleId: "des-binary",
                signature: "System.Type System.Runtime.Serialization.Formatters.Binary.ObjectReader.Bind(System.String,System.String)",
                hasAnySlot: true,
                hasPreFilter: false,
                source: null,
                isNative: false);
            // Unlike the Bind and BindToType rules, this hooked method takes a System.Type and a
            // System.Boolean, not type-name strings.
            yield return new RaspRule(
                ruleId: "des-xml",
                signature: "System.Xml.Serialization.TypeModel System.Xml.Serialization.ModelScope.GetTypeModel(System.Type,System.Boolean)",
                hasAnySlot: true,
                hasPreFilter: false,
                source: null,
                isNative: false);
            // Two rules target the DataContract class under separate ids: "des-data-contract" for
            // GetDataContract and "des-net-data-contract" for GetClrTypeFullName. Each takes a
            // single System.Type argument.
            yield return new RaspRule(
                ruleId: "des-data-contract",
                signature: "System.Runtime.Serialization.DataContract System.Runtime.Serialization.DataContract.GetDataContract(System.Type)",
                hasAnySlot: true,
                hasPreFilter: false,
                source: null,
                isNative: false);
            yield return new RaspRule(
                ruleId: "des-net-data-contract",
                signature: "System.String System.Runtime.Serialization.DataContract.GetClrTypeFullName(System.Type)",
                hasAnySlot: true,
                hasPreFilter: false,
                source: null,
                isNative: false);
            // The only rule in this set whose hooked method takes a single type-name string.
            yield return new RaspRule(
                ruleId: "des-javascript",
                signature: "System.Type System.Web.Script.Serialization.SimpleTypeResolver.ResolveType(System.String)",
                hasAnySlot: true,
                hasPreFilter: false,
                source: null,
                isNative: false);
            // The SOAP counterpart of the binary Bind rule: same method name and parameters,
            // different namespace and id.
            yield return new RaspRule(
                ruleId: "des-soap",
                signature: "System.Type System.Runtime.Serialization.Formatters.Soap.ObjectReader.Bind(System.String,System.String)",
                hasAnySlot: true,
                hasPreFilter: false,
                source: null,
                isNative: false);
        }
    }
}
