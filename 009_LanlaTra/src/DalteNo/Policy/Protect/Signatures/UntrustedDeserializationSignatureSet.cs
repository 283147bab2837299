/*
 * Supplies the protect rules for deserialization, one ProtectRule per framework method that
 * resolves a type or type name while reading serialized data: Json.NET, the binary and SOAP
 * formatters, XmlSerializer, data contracts and JavaScriptSerializer. GetSignatures is an
 * iterator, so the rules are built lazily, in the order written, each time the sequence is
 * enumerated. Every rule here is a policy tag that requires no source, names no source location
 * and marks no API newline boundary.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using DalteNo.Policy.Dataflow;

namespace DalteNo.Policy.Protect.Signatures
{
    public class UntrustedDeserializationSignatureSet : IProtectSignatureSet
    {
        /// <summary>
        /// Yields seven rules, and each enumeration builds new ProtectRule objects.
        /// </summary>
        public IEnumerable<ProtectRule> GetSignatures()
        {
            // Targets the Json.NET default binder where it maps its two name strings to a Type.
            yield return new ProtectRule(
                "des-json-net",
                target_method: "System.Type Newtonsoft.Json.Serialization.DefaultSerializationBinder.BindToType(System.String,System.String)",
                source_is_policy_tag: true,
                source_required: false,
                source_location: null,
                is_api_newline_boundary: false);

            yield return new ProtectRule(
                "des-binary",
                target_method: "System.Type System.Runtime.Serialization.Formatters.Binary.ObjectReader.Bind(System.String,System.String)",
                source_is_policy_tag: true,
                source_required: false,
                source_location: null,
                is_api_newline_boundary: false);

            // Unlike the binders above and below, the XML and data contract targets take a
            // System.Type rather than name strings.
            yield return new ProtectRule(
                "des-xml",
                target_method: "System.Xml.Serialization.TypeModel System.Xml.Serialization.ModelScope.GetTypeModel(System.Type,System.Boolean)",
                source_is_policy_tag: true,
                source_required: false,
                source_location: null,
                is_api_newline_boundary: false);

            yield return new ProtectRule(
                "des-data-contract",
                target_method: "System.Runtime.Serialization.DataContract System.Runtime.Serialization.DataContract.GetDataContract(System.Type)",
                source_is_policy_tag: true,
                source_required: false,
                source_location: null,
                is_api_newline_boundary: false);

            // This is a second rule on DataContract, under its own name, for the method that turns
            // a Type into a full CLR type name string.
            yield return new ProtectRule(
                "des-net-data-contract",
                target_method: "System.String System.Runtime.Serialization.DataContract.GetClrTypeFullName(System.Type)",
                source_is_policy_tag: true,
                source_required: false,
                source_location: null,
                is_api_newline_boundary: false);

            yield return new ProtectRule(
                "des-javascript",
                target_method: "System.Type System.Web.Script.Serialization.SimpleTypeResolver.ResolveType(System.String)",
                source_is_policy_tag: true,
                source_required: false,
                source_location: null,
                is_api_newline_boundary: false);

            // Mirrors des-binary: the same ObjectReader.Bind signature, in the Soap formatter
            // namespace.
            yield return new ProtectRule(
                "des-soap",
                target_method: "System.Type System.Runtime.Serialization.Formatters.Soap.ObjectReader.Bind(System.String,System.String)",
                source_is_policy_tag: true,
                source_required: false,
                source_location: null,
                is_api_newline_boundary: false);

        }


    }
}
