/*
 * Lists protect rules for ASP.NET Core request data: the form collection being set on FormFeature,
 * and the file name assigned to a content-disposition header. Each rule inspects parameter 0 of
 * the hooked setter and hooks before the call. Both file-name rules skip the assess-mode hook.
 */
using System.Collections.Generic;
using DalteNo.Policy.Dataflow;

namespace DalteNo.Policy.Protect.Signatures
{
    public class NetCoreSignatureSet : IProtectSignatureSet
    {
        public IEnumerable<ProtectRule> GetSignatures()
        {
            // .NET Core while reading the HTTP body
            yield return new ProtectRule("net-core-read-form", "void Microsoft.AspNetCore.Http.Features.FormFeature.set_Form(Microsoft.AspNetCore.Http.IFormCollection)", 
                target: new DataPointer("source", DataPointerType.Parameter, 0));

            // .NET Core while accessing the subject (filename) of the ContentDisposition header
            yield return new ProtectRule("net-core-content-disposition-filename", "void System.Net.Http.Headers.ContentDispositionHeaderValue.set_FileName(System.String)", addProtectHookUnderAssess: false,
                target: new DataPointer("source", DataPointerType.Parameter, 0));
            // The FileNameStar setter reuses the name of the FileName rule, so both setters carry
            // one rule name.
            yield return new ProtectRule("net-core-content-disposition-filename", "void System.Net.Http.Headers.ContentDispositionHeaderValue.set_FileNameStar(System.String)", addProtectHookUnderAssess: false,
                target: new DataPointer("source", DataPointerType.Parameter, 0));
        }
    }
}
