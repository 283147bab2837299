/*
 * Lazily yields the .NET Framework request-body protect rules for MVC, Web API, WCF and ASMX.
 * Every rule except the last uses ProtectWithReturnCodeTransform, so HookAfter is true for those.
 * Each of them points either at the method's return value or at parameter 1.
 */
using System;
using System.Collections.Generic;

namespace LanlaTra.Instrumentation.Policy.Protect.Signatures
{
    public class NetFrameworkRequestBodySignatureSet : IProtectSignatureSet
    {
        /// <summary>
        /// A new set of rule objects is created on every enumeration because this is an iterator
        /// method.
        /// </summary>
        public IEnumerable<ProtectRule> GetSignatures()
        {
            // Value provider processing
            yield return new ProtectHookMethodRule(
                name: "asp-net-mvc-model-binding",
                sig: "System.Object System.Web.Mvc.JsonValueProviderFactory.GetDeserializedObject(System.Web.Mvc.ControllerContext)",
                protectTransform: ProtectTransform.ProtectWithReturnCodeTransform,
                target: new DataPointer("source", DataPointerType.Return));

            // Request file map
            yield return new ProtectHookMethodRule(
                name: "httprequest-files-parsing-aspnet",
                sig: "System.Web.HttpFileCollection System.Web.HttpRequest.get_Files()",
                protectTransform: ProtectTransform.ProtectWithReturnCodeTransform,
                target: new DataPointer("source", DataPointerType.Return));

            // File upload - Content-Disposition header allows user control
            yield return new ProtectHookMethodRule(
                name: "web-api-file-upload",
                sig: "System.String System.Net.Http.Headers.ContentDispositionHeaderValue.get_FileName()",
                protectTransform: ProtectTransform.ProtectWithReturnCodeTransform,
                target: new DataPointer("source", DataPointerType.Return));

            // Web API model binding
            yield return new ProtectHookMethodRule(
                name: "api-body-parsing-web-api",
                sig: "void System.Web.Http.Controllers.HttpParameterBinding.SetValue(System.Web.Http.Controllers.HttpActionContext,System.Object)",
                protectTransform: ProtectTransform.ProtectWithReturnCodeTransform,
                target: new DataPointer("source", DataPointerType.Parameter, 1));

            // WCF model binding
            yield return new ProtectHookMethodRule(
                name: "api-body-parsing-wcf",
                sig: "void System.ServiceModel.Dispatcher.OperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])",
                protectTransform: ProtectTransform.ProtectWithReturnCodeTransform,
                target: new DataPointer("source", DataPointerType.Parameter, 1));
            // Shares the rule name of the OperationFormatter hook above. Parameter 1 is the object
            // array argument of DeserializeRequest, the same as in that hook.
            yield return new ProtectHookMethodRule(
                name: "api-body-parsing-wcf",
                sig: "void System.ServiceModel.Dispatcher.PrimitiveOperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])",
                protectTransform: ProtectTransform.ProtectWithReturnCodeTransform,
                target: new DataPointer("source", DataPointerType.Parameter, 1));

            // ReadParameters returns the object array, so the pointer is the return value rather
            // than a parameter.
            yield return new ProtectHookMethodRule(
                name: "api-body-parsing-asmx",
                sig: "System.Object[] System.Web.Services.Protocols.ServerProtocol.ReadParameters()",
                protectTransform: ProtectTransform.ProtectWithReturnCodeTransform,
                target: new DataPointer("source", DataPointerType.Return));

            // This rule gives no target and no transform. Its Source is therefore null, HookAfter
            // is false and ProtectCodeTransform applies, unlike every other rule in this set.
            yield return new ProtectHookMethodRule(
                name: "AspNetAddParameter",
                sig: "void System.Collections.Specialized.NameValueCollection.Add(System.String,System.String)");
        }
    }
}
