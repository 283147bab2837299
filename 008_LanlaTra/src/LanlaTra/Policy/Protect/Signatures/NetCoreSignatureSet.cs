/*
 * Builds four hook rules for ASP.NET Core request data, each time the sequence is enumerated. Each
 * rule pairs a rule name with a full method signature string made of return type, declaring type,
 * method name and parameter types. Each rule marks one argument or the return value as "source",
 * with propagation required. The three setter rules are not monitor-only; the model-binding rule
 * is monitor-only.
 */
using System.Collections.Generic;
using LanlaTra.Policy.Dataflow;


namespace LanlaTra.Policy.Protect.Signatures
{
    public class NetCoreSignatureSet : IProtectSignatureSet
    {
        public IEnumerable<ProtectRule> GetSignatures()
        {

            // Property setters appear under their accessor name, here set_Form, and parameter 0 is
            // the setter's only listed parameter, the IFormCollection being assigned.
            yield return new ProtectHookMethodRule(
                "net-core-read-form",
                "void Microsoft.AspNetCore.Http.Features.FormFeature.set_Form(Microsoft.AspNetCore.Http.IFormCollection)",
                monitorOnly: false,
                new DataPointer("source", DataPointerType.Parameter, 0),
                propagationRequired: true);

            yield return new ProtectHookMethodRule(
                "net-core-content-disposition-filename",
                "void System.Net.Http.Headers.ContentDispositionHeaderValue.set_FileName(System.String)",
                monitorOnly: false,
                new DataPointer("source", DataPointerType.Parameter, 0),
                propagationRequired: true);

            // Reuses the rule name of the set_FileName rule above, so both filename setters fall
            // under one name.
            yield return new ProtectHookMethodRule(
                "net-core-content-disposition-filename",
                "void System.Net.Http.Headers.ContentDispositionHeaderValue.set_FileNameStar(System.String)",
                monitorOnly: false,
                new DataPointer("source", DataPointerType.Parameter, 0),
                propagationRequired: true);

            // DataPointerType.Return takes no index and marks the method's return value, a
            // Task<InputFormatterResult>, as the source.
            yield return new ProtectHookMethodRule(
                "asp-net-core-mvc-model-binding",
                "System.Threading.Tasks.Task<Microsoft.AspNetCore.Mvc.Formatters.InputFormatterResult> Microsoft.AspNetCore.Mvc.Formatters.InputFormatter.ReadRequestBodyAsync(Microsoft.AspNetCore.Mvc.Formatters.InputFormatterContext)",
                monitorOnly: true,
                new DataPointer("source", DataPointerType.Return),
                propagationRequired: true);

        }
    }
}
