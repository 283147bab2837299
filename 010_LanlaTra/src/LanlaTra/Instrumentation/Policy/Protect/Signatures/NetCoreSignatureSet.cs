/*
 * Lazily yields the ASP.NET Core protect rules. Each enumeration builds new rule objects. The
 * form, file-name and model-binding hooks target parameter 0 of property setters, which is the
 * value being assigned. The two gRPC hooks instead target the return value and run only when their
 * feature flag is set.
 */
using System;
using System.Collections.Generic;

namespace LanlaTra.Instrumentation.Policy.Protect.Signatures
{
    public class NetCoreSignatureSet : IProtectSignatureSet
    {
        public IEnumerable<ProtectRule> GetSignatures()
        {
            // Request form
            yield return new ProtectHookMethodRule(
                name: "net-core-read-form",
                sig: "void Microsoft.AspNetCore.Http.Features.FormFeature.set_Form(Microsoft.AspNetCore.Http.IFormCollection)",
                target: new DataPointer("source", DataPointerType.Parameter, 0));

            // File upload - Content-Disposition header allows user control
            yield return new ProtectHookMethodRule(
                name: "net-core-content-disposition-filename",
                sig: "void System.Net.Http.Headers.ContentDispositionHeaderValue.set_FileName(System.String)",
                target: new DataPointer("source", DataPointerType.Parameter, 0));

            // Reuses the name of the rule above, so the FileName and FileNameStar setters share
            // one rule name. FileNameStar is the extended form of the file name in the
            // Content-Disposition header.
            yield return new ProtectHookMethodRule(
                name: "net-core-content-disposition-filename",
                sig: "void System.Net.Http.Headers.ContentDispositionHeaderValue.set_FileNameStar(System.String)",
                target: new DataPointer("source", DataPointerType.Parameter, 0));

            // MVC model binding
            yield return new ProtectHookMethodRule(
                name: "asp-net-core-mvc-set-binding-result",
                sig: "void Microsoft.AspNetCore.Mvc.ModelBinding.DefaultModelBindingContext.set_Result(Microsoft.AspNetCore.Mvc.ModelBinding.ModelBindingResult)",
                target: new DataPointer("source", DataPointerType.Parameter, 0),
                protectTransform: ProtectTransform.ProtectCodeTransform);

            // The return value is a ValueTask, so ProtectWithReturnValueTaskTransform is used,
            // which makes HookAfter true. The onlyIf flag keeps this rule inactive unless gRPC
            // support is enabled.
            yield return new ProtectHookMethodRule(
                name: "grpc-net-core-model-binding-result",
                sig: "System.Threading.Tasks.ValueTask<M> Grpc.AspNetCore.Server.Internal.PipeExtensions.ReadSingleMessageAsync<M>(System.IO.Pipelines.PipeReader,Grpc.AspNetCore.Server.Internal.HttpContextServerCallContext,System.Func<Grpc.Core.DeserializationContext,M>)",
                target: new DataPointer("source", DataPointerType.Return),
                protectTransform: ProtectTransform.ProtectWithReturnValueTaskTransform,
                onlyIf: "agent.dotnet.feature_flags.enable_grpc_support");

            // Streaming counterpart of the single-message read above. It differs only by the extra
            // CancellationToken parameter and shares the same name, transform and feature flag.
            yield return new ProtectHookMethodRule(
                name: "grpc-net-core-model-binding-result",
                sig: "System.Threading.Tasks.ValueTask<M> Grpc.AspNetCore.Server.Internal.PipeExtensions.ReadStreamMessageAsync<M>(System.IO.Pipelines.PipeReader,Grpc.AspNetCore.Server.Internal.HttpContextServerCallContext,System.Func<Grpc.Core.DeserializationContext,M>,System.Threading.CancellationToken)",
                target: new DataPointer("source", DataPointerType.Return),
                protectTransform: ProtectTransform.ProtectWithReturnValueTaskTransform,
                onlyIf: "agent.dotnet.feature_flags.enable_grpc_support");

        }
    }
}
