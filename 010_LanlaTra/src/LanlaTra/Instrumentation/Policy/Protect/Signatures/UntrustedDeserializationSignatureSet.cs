using System.Collections.Generic;

namespace LanlaTra.Instrumentation.Policy.Protect.Signatures
{
    /// <summary>
    /// Lists the framework type-binding and type-model calls watched for untrusted deserialization,
    /// plus the calls whose scope is exempt from that analysis.
    /// </summary>
    public class UntrustedDeserializationSignatureSet : IProtectSignatureSet
    {
        /// <summary>
        /// An iterator: the rules are built afresh on each enumeration, so callers that enumerate
        /// twice get new instances.
        /// </summary>
        public IEnumerable<ProtectFenveNo> GetSignatures()
        {
            // The signature strings must match the hooked method's return type, full name and
            // parameter types exactly as written.
            yield return new ProtectHookMethodRule(
                name: "des-json-net",
                signature: "System.Type Newtonsoft.Json.Serialization.DefaultSerializationBinder.BindToType(System.String,System.String)", 
                transform: ProtectTransform.ProtectCodeTransform);

            yield return new ProtectHookMethodRule(
                name: "des-binary",
                signature: "System.Type System.Runtime.Serialization.Formatters.Binary.ObjectReader.Bind(System.String,System.String)", 
                transform: ProtectTransform.ProtectCodeTransform);

            // For the XML serializer the rule hooks type-model lookup, which is reached per type
            // rather than per payload.
            yield return new ProtectHookMethodRule(
                name: "des-xml",
                signature: "System.Xml.Serialization.TypeModel System.Xml.Serialization.ModelScope.GetTypeModel(System.Type,System.Boolean)",
                transform: ProtectTransform.ProtectCodeTransform);

            yield return new ProtectHookMethodRule(
                name: "des-data-contract",
                signature: "System.Runtime.Serialization.DataContract System.Runtime.Serialization.DataContract.GetDataContract(System.Type)",
                transform: ProtectTransform.ProtectCodeTransform);

            yield return new ProtectHookMethodRule(
                name: "des-net-data-contract",
                signature: "System.String System.Runtime.Serialization.DataContract.GetClrTypeFullName(System.Type)",
                transform: ProtectTransform.ProtectCodeTransform);

            yield return new ProtectHookMethodRule(
                name: "des-javascript-resolve",
                signature: "System.Type System.Web.Script.Serialization.SimpleTypeResolver.ResolveType(System.String)",
                transform: ProtectTransform.ProtectCodeTransform);

            // The first parameter has the serializer's own type, so this targets a static overload
            // that takes the serializer as an argument.
            yield return new ProtectHookMethodRule(
                name: "des-javascript-direct",
                signature: "System.Object System.Web.Script.Serialization.JavaScriptSerializer.Deserialize(System.Web.Script.Serialization.JavaScriptSerializer,System.String,System.Type,System.Int32)",
                transform: ProtectTransform.ProtectCodeTransform);

            yield return new ProtectHookMethodRule(
                name: "des-soap",
                signature: "System.Type System.Runtime.Serialization.Formatters.Soap.ObjectReader.Bind(System.String,System.String)",
                transform: ProtectTransform.ProtectCodeTransform);

            // Skip rules suppress analysis while execution is inside the named method's scope;
            // framework code reached from these calls does its own deserialization.
            yield return new ProtectSkipAnalysisViaScopeRule(
                name: "SkipSoapHttpClientProtocol",
                signature: "void System.Web.Services.Protocols.SoapHttpClientProtocol..ctor()"
            );

            yield return new ProtectSkipAnalysisViaScopeRule(
                name: "SkipRolePrincipalInit",
                signature: "void System.Web.Security.RolePrincipal.InitFromEncryptedTicket(System.String)"
            );

            yield return new ProtectSkipAnalysisViaScopeRule(
                name: "SkipRemotingServicesUnmarshalFromBuffer",
                signature: "System.Object System.Runtime.Remoting.RemotingServices.UnmarshalFromBuffer(System.Byte[],System.Boolean)"
            );

            yield return new ProtectSkipAnalysisViaScopeRule(
                name: "SkipSessionSecuriteyTokenHandlerReadToken",
                signature: "System.IdentityModel.Tokens.SecurityToken System.IdentityModel.Tokens.SessionSecurityTokenHandler.ReadToken(System.Xml.XmlReader,System.IdentityModel.Selectors.SecurityTokenResolver)"
            );
        }
    }
}
