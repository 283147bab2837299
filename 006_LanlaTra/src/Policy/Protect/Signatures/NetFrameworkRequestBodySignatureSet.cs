/*
 * Yields protect hook rules for request bodies and uploaded files in .NET Framework ASP.NET MVC,
 * Web Forms, Web API, WCF and ASMX. Every rule except the last hooks after its target runs. This
 * lets the Source point at a return value, or at an argument as it stands once the method returns.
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
                name: "asp-net-mvc-model-binding",
                sig: "System.Object System.Web.Mvc.JsonValueProviderFactory.GetDeserializedObject(System.Web.Mvc.ControllerContext)",
                hookAfter: true,
                target: new DataPointer("source", DataPointerType.Return));

            // Hooks the Files getter, so the Source is the HttpFileCollection it returns.
            yield return new ProtectHookMethodRule(
                name: "httprequest-files-parsing-aspnet",
                sig: "System.Web.HttpFileCollection System.Web.HttpRequest.get_Files()",
                hookAfter: true,
                target: new DataPointer("source", DataPointerType.Return));

            yield return new ProtectHookMethodRule(
                name: "web-api-file-upload",
                sig: "System.String System.Net.Http.Headers.ContentDispositionHeaderValue.get_FileName()",
                hookAfter: true,
                target: new DataPointer("source", DataPointerType.Return));

            // Parameter index 1 is the System.Object value passed to SetValue, not the action
            // context at index 0.
            yield return new ProtectHookMethodRule(
                name: "api-body-parsing-web-api",
                sig: "void System.Web.Http.Controllers.HttpParameterBinding.SetValue(System.Web.Http.Controllers.HttpActionContext,System.Object)",
                hookAfter: true,
                target: new DataPointer("source", DataPointerType.Parameter, 1));

            // Both WCF formatter rules share one name and point at index 1, the System.Object[]
            // argument of DeserializeRequest.
            yield return new ProtectHookMethodRule(
                name: "api-body-parsing-wcf",
                sig: "void System.ServiceModel.Dispatcher.OperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])",
                hookAfter: true,
                target: new DataPointer("source", DataPointerType.Parameter, 1));

            yield return new ProtectHookMethodRule(
                name: "api-body-parsing-wcf",
                sig: "void System.ServiceModel.Dispatcher.PrimitiveOperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])",
                hookAfter: true,
                target: new DataPointer("source", DataPointerType.Parameter, 1));

            // This is the only rule in this set with inherit set, so subclass overrides of
            // ReadParameters are also matched.
            yield return new ProtectHookMethodRule(
                name: "api-body-parsing-asmx",
                sig: "System.Object[] System.Web.Services.Protocols.ServerProtocol.ReadParameters()",
                hookAfter: true,
                target: new DataPointer("source", DataPointerType.Return),
                inherit: true);

            // Relies on the constructor defaults: it hooks before NameValueCollection.Add runs,
            // with no Source and no inheritance.
            yield return new ProtectHookMethodRule(
                name: "AspNetAddParameter",
                sig: "void System.Collections.Specialized.NameValueCollection.Add(System.String,System.String)");

        }
    }
}
