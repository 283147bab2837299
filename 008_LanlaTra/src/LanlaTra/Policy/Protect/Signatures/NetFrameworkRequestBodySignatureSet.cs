/*
 * Yields hook rules for request body and upload data in ASP.NET MVC, Web API, WCF and ASMX on .NET
 * Framework, plus one NameValueCollection.Add rule. Every rule before the last is monitor-only,
 * requires propagation, and marks either the return value or the parameter at index 1 as "source".
 * The final rule uses the three-argument constructor form, with no data pointer and no propagation
 * flag, and is not monitor-only. Rules are created anew each time the sequence is enumerated.
 */
using System.Collections.Generic;
using LanlaTra.Policy.Dataflow;


namespace LanlaTra.Policy.Protect.Signatures
{
    public class NetFrameworkRequestBodySignatureSet : IProtectSignatureSet
    {
        public IEnumerable<ProtectRule> GetSignatures()
        {

            yield return new ProtectHookMethodRule(
                "asp-net-mvc-model-binding",
                "System.Object System.Web.Mvc.JsonValueProviderFactory.GetDeserializedObject(System.Web.Mvc.ControllerContext)",
                monitorOnly: true,
                new DataPointer("source", DataPointerType.Return),
                propagationRequired: true);

            // Hooks the getter, written get_Files, so the returned HttpFileCollection is the
            // source.
            yield return new ProtectHookMethodRule(
                "httprequest-files-parsing-aspnet",
                "System.Web.HttpFileCollection System.Web.HttpRequest.get_Files()",
                monitorOnly: true,
                new DataPointer("source", DataPointerType.Return),
                propagationRequired: true);

            // Targets the getter get_FileName of the header type whose setters the ASP.NET Core
            // set hooks, and marks the returned string as source.
            yield return new ProtectHookMethodRule(
                "web-api-file-upload",
                "System.String System.Net.Http.Headers.ContentDispositionHeaderValue.get_FileName()",
                monitorOnly: true,
                new DataPointer("source", DataPointerType.Return),
                propagationRequired: true);

            // Counting the listed parameter types from zero, as the ASP.NET Core setter rules do
            // with index 0, index 1 selects the System.Object argument rather than the
            // HttpActionContext.
            yield return new ProtectHookMethodRule(
                "api-body-parsing-web-api",
                "void System.Web.Http.Controllers.HttpParameterBinding.SetValue(System.Web.Http.Controllers.HttpActionContext,System.Object)",
                monitorOnly: true,
                new DataPointer("source", DataPointerType.Parameter, 1),
                propagationRequired: true);

            
            // Index 1 is the System.Object[] argument, so that array, not the Message, is marked
            // as source.
            yield return new ProtectHookMethodRule(
                "api-body-parsing-wcf",
                "void System.ServiceModel.Dispatcher.OperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])",
                monitorOnly: true,
                new DataPointer("source", DataPointerType.Parameter, 1),
                propagationRequired: true);

            // Same rule name and pointer as the OperationFormatter rule above; because the
            // signature string names the declaring type, PrimitiveOperationFormatter needs its own
            // entry.
            yield return new ProtectHookMethodRule(
                "api-body-parsing-wcf",
                "void System.ServiceModel.Dispatcher.PrimitiveOperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])",
                monitorOnly: true,
                new DataPointer("source", DataPointerType.Parameter, 1),
                propagationRequired: true);

            // The method returns System.Object[], so the whole returned array is the source.
            yield return new ProtectHookMethodRule(
                "api-body-parsing-asmx",
                "System.Object[] System.Web.Services.Protocols.ServerProtocol.ReadParameters()",
                monitorOnly: true,
                new DataPointer("source", DataPointerType.Return),
                propagationRequired: true);

            // this is part of the new protect source facility
            // and is here to observe our new source hook, comes from Api
            yield return new ProtectHookMethodRule(
                "AspNetAddParameter",
                "void System.Collections.Specialized.NameValueCollection.Add(System.String,System.String)",
                monitorOnly: false);
        }
    }
}
