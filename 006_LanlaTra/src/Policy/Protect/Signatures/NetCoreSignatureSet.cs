/*
 * Yields the protect hook rules for ASP.NET Core request data, and each one names a DataPointer as
 * its Source. The three setter rules take parameter index 0 as Source, which is the value being
 * assigned. The model binding rule instead hooks after ReadRequestBodyAsync and takes its return
 * value as Source.
 */
using System.Collections.Generic;
using LanlaTra.Policy.Dataflow;

namespace LanlaTra.Policy.Protect.Signatures
{
    public class NetCoreSignatureSet : IProtectSignatureSet
    {
        public IEnumerable<ProtectRule> GetSignatures()
        {
            yield return new ProtectHookMethodRule(
                name: "net-core-read-form",
                sig: "void Microsoft.AspNetCore.Http.Features.FormFeature.set_Form(Microsoft.AspNetCore.Http.IFormCollection)",
                target: new DataPointer("source", DataPointerType.Parameter, 0));

            yield return new ProtectHookMethodRule(
                name: "net-core-content-disposition-filename",
                sig: "void System.Net.Http.Headers.ContentDispositionHeaderValue.set_FileName(System.String)",
                target: new DataPointer("source", DataPointerType.Parameter, 0));

            // Uses the same name as the FileName rule above; the two differ only in which setter
            // they hook.
            yield return new ProtectHookMethodRule(
                name: "net-core-content-disposition-filename",
                sig: "void System.Net.Http.Headers.ContentDispositionHeaderValue.set_FileNameStar(System.String)",
                target: new DataPointer("source", DataPointerType.Parameter, 0));

            // hookAfter is set so that the Return pointer can refer to the value
            // ReadRequestBodyAsync has produced.
            yield return new ProtectHookMethodRule(
                name: "asp-net-core-mvc-model-binding",
                sig: "System.Threading.Tasks.Task<Microsoft.AspNetCore.Mvc.Formatters.InputFormatterResult> Microsoft.AspNetCore.Mvc.Formatters.InputFormatter.ReadRequestBodyAsync(Microsoft.AspNetCore.Mvc.Formatters.InputFormatterContext)",
                hookAfter: true,
                target: new DataPointer("source", DataPointerType.Return));
        }
    }
}
