/*
 * Lists protect rules at type-resolution points inside common .NET serializers. These are
 * Json.NET's binder, the binary and SOAP formatters' object readers, XmlSerializer's type models,
 * the data-contract serializers, and JavaScriptSerializer's type resolver. Every rule uses the
 * constructor defaults: it hooks before the call, adds the hook under assess, has no data pointer,
 * and is not inherited.
 */
using System.Collections.Generic;

namespace DalteNo.Policy.Protect.Signatures
{
    public class UntrustedDeserializationSignatureSet : IProtectSignatureSet
    {
        /// <summary>
        /// Rules are yielded lazily in the order listed. One rule on DataContract.GetDataContract
        /// covers both DataContractJsonSerializer and DataContractSerializer.
        /// </summary>
        public IEnumerable<ProtectRule> GetSignatures()
        {
            // Json.NET
            yield return new ProtectRule("des-json-net", "System.Type Newtonsoft.Json.Serialization.DefaultSerializationBinder.BindToType(System.String,System.String)");

            // Binary formatter
            yield return new ProtectRule("des-binary", "System.Type System.Runtime.Serialization.Formatters.Binary.ObjectReader.Bind(System.String,System.String)");

            // XML serializer
            yield return new ProtectRule("des-xml", "System.Xml.Serialization.TypeModel System.Xml.Serialization.ModelScope.GetTypeModel(System.Type,System.Boolean)");

            //DataContractJsonSerializer
            //DataContractSerializer
            yield return new ProtectRule("des-data-contract", "System.Runtime.Serialization.DataContract System.Runtime.Serialization.DataContract.GetDataContract(System.Type)");

            //NetDataContractSerializer
            yield return new ProtectRule("des-net-data-contract", "System.String System.Runtime.Serialization.DataContract.GetClrTypeFullName(System.Type)");

            //JavaScript serializer
            yield return new ProtectRule("des-javascript", "System.Type System.Web.Script.Serialization.SimpleTypeResolver.ResolveType(System.String)");

            // Soap Formatter
            yield return new ProtectRule("des-soap", "System.Type System.Runtime.Serialization.Formatters.Soap.ObjectReader.Bind(System.String,System.String)");
        }
    }
}
