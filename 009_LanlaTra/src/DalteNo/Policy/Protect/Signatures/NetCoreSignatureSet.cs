/*
 * Lazily yields three protect rules for ASP.NET Core form and content-disposition setters, each
 * pointing its source at the setter's "source" parameter; every new enumeration starts again from
 * the first rule.
 */
using System.Collections.Generic;
using DalteNo.Policy.Dataflow;

namespace DalteNo.Policy.Protect.Signatures
{
    public class NetCoreSignatureSet : IProtectSignatureSet
    {
        public IEnumerable<ProtectRule> GetSignatures()
        {
            yield return new ProtectRule(
                    "net-core-read-form",
                    "void Microsoft.AspNetCore.Http.Features.FormFeature.set_Form(Microsoft.AspNetCore.Http.IFormCollection)",
                    addProtectHookUnderAssess: true,
                    target: new DataPointer("source", DataPointerType.Parameter));

            // This rule and the next share one name and differ only in signature, so the name
            // alone does not tell them apart; both turn the assess hook off, unlike the form rule
            // above.
            yield return new ProtectRule(
                    "net-core-content-disposition-filename",
                    "void System.Net.Http.Headers.ContentDispositionHeaderValue.set_FileName(System.String)",
                    addProtectHookUnderAssess: false,
                    target: new DataPointer("source", DataPointerType.Parameter));

            yield return new ProtectRule(
                    "net-core-content-disposition-filename",
                    "void System.Net.Http.Headers.ContentDispositionHeaderValue.set_FileNameStar(System.String)",
                    addProtectHookUnderAssess: false,
                    target: new DataPointer("source", DataPointerType.Parameter));
        }
    }
}
