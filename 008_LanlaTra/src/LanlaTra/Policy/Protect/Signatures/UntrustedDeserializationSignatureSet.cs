/*
 * Lists the hook points for deserialization across several .NET serializers, each keyed by a des-
 * name for its serializer. Most targets are the methods where a type name or Type is resolved to a
 * type or contract.
 */
using System.Collections.Generic;

namespace LanlaTra.Policy.Protect.Signatures
{
    public class UntrustedDeserializationSignatureSet : IProtectSignatureSet
    {
        public IEnumerable<ProtectRule> GetSignatures()
        {
            yield return new ProtectHookMethodRule("des-json-net", "System.Type Newtonsoft.Json.Serialization.DefaultSerializationBinder.BindToType(System.String,System.String)", optional: false);
            yield return new ProtectHookMethodRule("des-binary", "System.Type System.Runtime.Serialization.Formatters.Binary.ObjectReader.Bind(System.String,System.String)", optional: false);
            yield return new ProtectHookMethodRule("des-xml", "System.Xml.Serialization.TypeModel System.Xml.Serialization.ModelScope.GetTypeModel(System.Type,System.Boolean)", optional: false);
            yield return new ProtectHookMethodRule("des-data-contract", "System.Runtime.Serialization.DataContract System.Runtime.Serialization.DataContract.GetDataContract(System.Type)", optional: false);
            // GetClrTypeFullName gets its own key, separate from GetDataContract, though both are
            // declared on DataContract.
            yield return new ProtectHookMethodRule("des-net-data-contract", "System.String System.Runtime.Serialization.DataContract.GetClrTypeFullName(System.Type)", optional: false);
            yield return new ProtectHookMethodRule("des-javascript", "System.Type System.Web.Script.Serialization.SimpleTypeResolver.ResolveType(System.String)", optional: false);
            yield return new ProtectHookMethodRule("des-soap", "System.Type System.Runtime.Serialization.Formatters.Soap.ObjectReader.Bind(System.String,System.String)", optional: false);
            // The last entry is a different ProtectRule subtype, a skip-analysis scope rule on the
            // parameterless SoapHttpClientProtocol constructor with a null third argument, so the
            // sequence mixes two rule kinds.
            yield return new ProtectSkipAnalysisViaScopeRule("SkipSoapHttpClientProtocol", "void System.Web.Services.Protocols.SoapHttpClientProtocol..ctor()", null);
        }
    }
}
