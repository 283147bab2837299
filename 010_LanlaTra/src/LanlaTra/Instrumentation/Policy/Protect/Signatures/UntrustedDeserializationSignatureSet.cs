/*
 * Supplies a fixed set of protect rules for .NET deserialization points. It has eight
 * ProtectHookMethodRule entries, each pairing a name and a full method signature with
 * ProtectTransform.ProtectCodeTransform, followed by four ProtectSkipAnalysisViaScopeRule entries
 * that carry only a name and a signature. GetSignatures is an iterator, so rules are built lazily
 * as the caller enumerates, and each new enumeration constructs fresh rule objects in the same
 * order.
 */
using System.Collections.Generic;

namespace LanlaTra.Instrumentation.Policy.Protect.Signatures
{
    public class UntrustedDeserializationSignatureSet : IProtectSignatureSet
    {
        /// <summary>
        /// Each sig string gives the return type, then the declaring type's full name joined to the
        /// method name, then the comma-separated parameter types in parentheses.
        /// </summary>
        public IEnumerable<ProtectRule> GetSignatures()
        {
            yield return new ProtectHookMethodRule(
                name: "des-json-net",
                sig: "System.Type Newtonsoft.Json.Serialization.DefaultSerializationBinder.BindToType(System.String,System.String)", 
                protectTransform: ProtectTransform.ProtectCodeTransform);

            // Binds a type name for the binary formatter; the des-soap entry below targets a
            // method with the same name and parameters, differing only in the Soap namespace.
            yield return new ProtectHookMethodRule(
                name: "des-binary",
                sig: "System.Type System.Runtime.Serialization.Formatters.Binary.ObjectReader.Bind(System.String,System.String)", 
                protectTransform: ProtectTransform.ProtectCodeTransform);

            yield return new ProtectHookMethodRule(
                name: "des-xml",
                sig: "System.Xml.Serialization.TypeModel System.Xml.Serialization.ModelScope.GetTypeModel(System.Type,System.Boolean)",
                protectTransform: ProtectTransform.ProtectCodeTransform);

            // The des-data-contract and des-net-data-contract entries both sit on DataContract:
            // one returns the contract for a Type, the other returns a type's full name as a
            // string.
            yield return new ProtectHookMethodRule(
                name: "des-data-contract",
                sig: "System.Runtime.Serialization.DataContract System.Runtime.Serialization.DataContract.GetDataContract(System.Type)",
                protectTransform: ProtectTransform.ProtectCodeTransform);

            yield return new ProtectHookMethodRule(
                name: "des-net-data-contract",
                sig: "System.String System.Runtime.Serialization.DataContract.GetClrTypeFullName(System.Type)",
                protectTransform: ProtectTransform.ProtectCodeTransform);

            yield return new ProtectHookMethodRule(
                name: "des-javascript-resolve",
                sig: "System.Type System.Web.Script.Serialization.SimpleTypeResolver.ResolveType(System.String)",
                protectTransform: ProtectTransform.ProtectCodeTransform);

            // Unlike the other hooks, this signature lists a JavaScriptSerializer as its first
            // parameter, so the hooked Deserialize takes the serializer instance as an argument.
            yield return new ProtectHookMethodRule(
                name: "des-javascript-direct",
                sig: "System.Object System.Web.Script.Serialization.JavaScriptSerializer.Deserialize(System.Web.Script.Serialization.JavaScriptSerializer,System.String,System.Type,System.Int32)",
                protectTransform: ProtectTransform.ProtectCodeTransform);

            yield return new ProtectHookMethodRule(
                name: "des-soap",
                sig: "System.Type System.Runtime.Serialization.Formatters.Soap.ObjectReader.Bind(System.String,System.String)",
                protectTransform: ProtectTransform.ProtectCodeTransform);

            // The skip rules take no protectTransform argument, and the doubled dot in ..ctor
            // marks the parameterless constructor as the method name.
            yield return new ProtectSkipAnalysisViaScopeRule(
                name: "SkipSoapHttpClientProtocol",
                sig: "void System.Web.Services.Protocols.SoapHttpClientProtocol..ctor()"
            );

            yield return new ProtectSkipAnalysisViaScopeRule(
                name: "SkipRolePrincipalInit",
                sig: "void System.Web.Security.RolePrincipal.InitFromEncryptedTicket(System.String)"
            );

            yield return new ProtectSkipAnalysisViaScopeRule(
                name: "SkipRemotingServicesUnmarshalFromBuffer",
                sig: "System.Object System.Runtime.Remoting.RemotingServices.UnmarshalFromBuffer(System.Byte[],System.Boolean)"
            );

            yield return new ProtectSkipAnalysisViaScopeRule(
                name: "SkipSessionSecuriteyTokenHandlerReadToken",
                sig: "System.IdentityModel.Tokens.SecurityToken System.IdentityModel.Tokens.SessionSecurityTokenHandler.ReadToken(System.Xml.XmlReader,System.IdentityModel.Selectors.SecurityTokenResolver)"
            );
        }
    }
}
