/*
 * Yields a fixed list of five request-parsing hook rules for .NET Framework hosts. They cover
 * uploaded files, Web API parameter binding, two WCF request formatters and ASMX parameter
 * reading. Every rule sets hasPreFilter and carries a DataPointer named "source", which points
 * either at the hooked method's return value or at its parameter index 1. The iterator reads no
 * state and builds fresh RaspRule objects on each enumeration, so the order below is the same
 * every time.
 */
namespace DalteNo.Policy.Rasp.Signatures
{
    using System.Collections.Generic;
    using DalteNo.Policy;
    using DalteNo.Policy.Rasp;

    /// <summary>
    /// A set of signatures related to RASP RequestBody .Net Framework.
    /// </summary>
    public class NetFrameworkRequestBodySignatureSet : IRaspSignatureSet
    {
        /// <summary>
        /// It returns all the signatures of this instance of the Signatures Set.
        /// </summary>
        /// <returns>The collection of signatures.</returns>
        public IEnumerable<RaspRule> GetSignatures()
        {
            // Return-typed pointer: the value read is the HttpFileCollection that get_Files
            // returns, not one of its arguments, since get_Files takes none.
            yield return new RaspRule(
                ruleId: "httprequest-files-parsing-aspnet",
                signature: "System.Web.HttpFileCollection System.Web.HttpRequest.get_Files()",
                hasAnySlot: false,
                hasPreFilter: true,
                source: new DataPointer(name: "source", type: DataPointerType.Return),
                isNative: false);
            // Uses a parameter pointer with index 1, unlike the return pointers used for get_Files
            // and ReadParameters; the same pointer shape is repeated for both WCF formatter rules
            // below.
            yield return new RaspRule(
                ruleId: "api-body-parsing-web-api",
                signature: "void System.Web.Http.Controllers.HttpParameterBinding.SetValue(System.Web.Http.Controllers.HttpActionContext,System.Object)",
                hasAnySlot: false,
                hasPreFilter: true,
                source: new DataPointer(name: "source", type: DataPointerType.Parameter, index: 1),
                isNative: false);
            // This rule and the next share the id "api-body-parsing-wcf" and differ only in the
            // declaring formatter class, so within this set a rule id alone does not identify one
            // signature.
            yield return new RaspRule(
                ruleId: "api-body-parsing-wcf",
                signature: "void System.ServiceModel.Dispatcher.OperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])",
                hasAnySlot: false,
                hasPreFilter: true,
                source: new DataPointer(name: "source", type: DataPointerType.Parameter, index: 1),
                isNative: false);
            yield return new RaspRule(
                ruleId: "api-body-parsing-wcf",
                signature: "void System.ServiceModel.Dispatcher.PrimitiveOperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])",
                hasAnySlot: false,
                hasPreFilter: true,
                source: new DataPointer(name: "source", type: DataPointerType.Parameter, index: 1),
                isNative: false);
            // The only rule in this set with hasAnySlot and isNative both true; its source is the
            // returned System.Object[] rather than a parameter.
            yield return new RaspRule(
                ruleId: "api-body-parsing-asmx",
                signature: "System.Object[] System.Web.Services.Protocols.ServerProtocol.ReadParameters()",
                hasAnySlot: true,
                hasPreFilter: true,
                source: new DataPointer(name: "source", type: DataPointerType.Return),
                isNative: true);
        }
    }
}
