using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using DalteNo.Policy.Dataflow;

namespace DalteNo.Policy.Protect.Signatures
{
    /// <summary>
    /// Signatures for the points where .NET Framework web stacks parse request bodies and uploaded
    /// files, so the parsed values can be tracked as request sources.
    /// </summary>
    public class NetFrameworkRequestBodySignatureSet : IProtectSignatureSet
    {
        /// <summary>
        /// Rules are produced lazily, so every enumeration builds a fresh set of rule objects. The
        /// target_method strings must match the framework signatures exactly, return type included,
        /// or the rule never attaches.
        /// </summary>
        public IEnumerable<ProtectRule> GetSignatures()
        {
            /* When a file is uploaded via a .Net WebForms request, using the POST method and
             * multipart/form-data encoding type. HttpFileCollection is populated.
             */
            yield return new ProtectRule(
                "httprequest-files-parsing-aspnet",
                target_method: "System.Web.HttpFileCollection System.Web.HttpRequest.get_Files()",
                source_is_policy_tag: false,
                source_required: true,
                source_location: new DataPointer("source", DataPointerType.Return),
                is_api_newline_boundary: false);

            /* When a file is uploaded via a .Net WebAPI, using the POST method.
             * HttpContent.Filename is populated.
             */
            yield return new ProtectRule(
                "web-api-file-upload",
                target_method: "System.String System.Net.Http.Headers.ContentDispositionHeaderValue.get_FileName()",
                source_is_policy_tag: false,
                source_required: true,
                source_location: new DataPointer("source", DataPointerType.Return),
                is_api_newline_boundary: false);

            /* When a REST method is parsing a request body via WebAPI.
             * Values passed are string and object. WebAPI seems to use this method only for primitives (int, string, float),
             * whereas complex types are handled by the operation invocation channel.
             */
            yield return new ProtectRule(
                "api-body-parsing-web-api",
                target_method: "void System.Web.Http.Controllers.HttpParameterBinding.SetValue(System.Web.Http.Controllers.HttpActionContext,System.Object)",
                source_is_policy_tag: false,
                source_required: true,
                source_location: new DataPointer("source", DataPointerType.Parameter, 1),
                is_api_newline_boundary: false);

            /* When a REST method is parsing a request body via WCF.
             * Values passed are ServiceModel.Channels.Message.  WCF seems to handle them as messages for all data types.
             */
            yield return new ProtectRule(
                "api-body-parsing-wcf",
                target_method: "void System.ServiceModel.Dispatcher.OperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])",
                source_is_policy_tag: false,
                source_required: true,
                source_location: new DataPointer("source", DataPointerType.Parameter, 1),
                is_api_newline_boundary: false);

            /* When a request reading a primitive value as the message body via WCF.
             */
            yield return new ProtectRule(
                "api-body-parsing-wcf",
                target_method: "void System.ServiceModel.Dispatcher.PrimitiveOperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])",
                source_is_policy_tag: false,
                source_required: true,
                source_location: new DataPointer("source", DataPointerType.Parameter, 1),
                is_api_newline_boundary: false);

            // .Net ASMX method call - request body parsing
            yield return new ProtectRule(
                "api-body-parsing-asmx",
                target_method: "System.Object[] System.Web.Services.Protocols.ServerProtocol.ReadParameters()",
                source_is_policy_tag: true,
                source_required: true,
                source_location: new DataPointer("source", DataPointerType.Return),
                is_api_newline_boundary: true);

        }


    }
}
