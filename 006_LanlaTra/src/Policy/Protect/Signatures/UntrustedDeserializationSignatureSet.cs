/*
 * Lists hooks on the type-binding or type-lookup methods used by several .NET serializers, each
 * under its own rule name. It also adds one ProtectSkipAnalysisViaScopeRule for the
 * SoapHttpClientProtocol constructor.
 */
using System.Collections.Generic;

namespace LanlaTra.Policy.Protect.Signatures
{
    public class UntrustedDeserializationSignatureSet : IProtectSignatureSet
    {
        public IEnumerable<ProtectRule> GetSignatures()
        {
            yield return new ProtectHookMethodRule("des-json-net","System.Type Newtonsoft.Json.Serialization.DefaultSerializationBinder.BindToType(System.String,System.String)");
            // The binary and SOAP hooks use the same method name on different ObjectReader
            // classes, so only the namespace in the signature tells them apart.
            yield return new ProtectHookMethodRule("des-binary","System.Type System.Runtime.Serialization.Formatters.Binary.ObjectReader.Bind(System.String,System.String)");
            yield return new ProtectHookMethodRule("des-xml","System.Xml.Serialization.TypeModel System.Xml.Serialization.ModelScope.GetTypeModel(System.Type,System.Boolean)");
            // Two DataContract methods are hooked under different rule names: GetDataContract here
            // and GetClrTypeFullName on the next line.
            yield return new ProtectHookMethodRule("des-data-contract","System.Runtime.Serialization.DataContract System.Runtime.Serialization.DataContract.GetDataContract(System.Type)");
            yield return new ProtectHookMethodRule("des-net-data-contract", "System.String System.Runtime.Serialization.DataContract.GetClrTypeFullName(System.Type)");
            yield return new ProtectHookMethodRule("des-javascript", "System.Type System.Web.Script.Serialization.SimpleTypeResolver.ResolveType(System.String)");
            yield return new ProtectHookMethodRule("des-soap","System.Type System.Runtime.Serialization.Formatters.Soap.ObjectReader.Bind(System.String,System.String)");
            // Unlike the others, this is a skip-analysis scope rule. Its signature names the
            // parameterless constructor as "..ctor".
            yield return new ProtectSkipAnalysisViaScopeRule("SkipSoapHttpClientProtocol","void System.Web.Services.Protocols.SoapHttpClientProtocol..ctor()");
        }
    }
}
