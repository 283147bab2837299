using DalteNo.Policy.Dataflow;
using System.Collections.Generic;

namespace DalteNo.Policy.Protect.Signatures
{
    public class NetFrameworkRequestBodySignatureSet : IProtectSignatureSet
    {
        public IEnumerable<ProtectRule> GetSignatures()
        {
            // .NET framework while reading the HTTP body using `HttpRequest.Files` property
            yield return new ProtectRule("httprequest-files-parsing-aspnet", "System.Web.HttpFileCollection System.Web.HttpRequest.get_Files()", addProtectHookUnderAssess: false, 
                hookAfter: true, target: new DataPointer("source", DataPointerType.Return));

            // .NET framework while accessing the `FileName` property of the `ContentDispositionHeaderValue` class (a companion of Web API)
            // attaching the body of the multipart file upload request
            yield return new ProtectRule("web-api-file-upload", "System.String System.Net.Http.Headers.ContentDispositionHeaderValue.get_FileName()", addProtectHookUnderAssess: false, 
                hookAfter: true, target: new DataPointer("source", DataPointerType.Return));

            // .NET framework while reading the HTTP body of Web API req
            yield return new ProtectRule("api-body-parsing-web-api", "void System.Web.Http.Controllers.HttpParameterBinding.SetValue(System.Web.Http.Controllers.HttpActionContext,System.Object)", 
                addProtectHookUnderAssess: false, hookAfter: true, target: new DataPointer("source", DataPointerType.Parameter, 1));

            // .NET framework while reading the HTTP body as the result of returning an object from a WCF endpoint
            yield return new ProtectRule("api-body-parsing-wcf", "void System.ServiceModel.Dispatcher.OperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])", 
                addProtectHookUnderAssess: false, hookAfter: true, target: new DataPointer("source", DataPointerType.Parameter, 1));

            // .NET framework while reading the HTTP body as the result of calling a primitive operation on a WCF endpoint
            yield return new ProtectRule("api-body-parsing-wcf", "void System.ServiceModel.Dispatcher.PrimitiveOperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])", 
                addProtectHookUnderAssess: false, hookAfter: true, target: new DataPointer("source", DataPointerType.Parameter, 1));

            // .NET framework while reading the HTTP body of an ASMX service request
            yield return new ProtectRule("api-body-parsing-asmx", "System.Object[] System.Web.Services.Protocols.ServerProtocol.ReadParameters()", true, 
                hookAfter: true, target: new DataPointer("source", DataPointerType.Return), inherit: true);
        }
    }

}
